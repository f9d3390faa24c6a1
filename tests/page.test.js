// src/reverie.html in Debian's chromium, opened as the host opens it, the clock set by the test.
const { test, before, after } = require('node:test');
const assert = require('node:assert');
const { chromium } = require('playwright-core');

const page = 'file://' + require('node:path').resolve(__dirname, '../src/reverie.html');
let browser;
before(async () => {
  browser = await chromium.launch({ executablePath: '/usr/bin/chromium', args: ['--no-sandbox', '--disable-gpu',
    '--disable-background-networking', '--disable-component-update', '--disable-sync', '--no-first-run'] });
});
after(() => browser.close());

// Opens the page at the start of a 30-minute loop, recording what it posts to window.chrome.webview.
async function open(suffix) {
  const tab = await browser.newPage({ viewport: { width: 1280, height: 800 } });
  await tab.clock.install({ time: Date.UTC(2026, 0, 1) });
  await tab.addInitScript(() => { window.posted = []; window.chrome = { webview: { postMessage: m => posted.push(m) } }; });
  await tab.goto(page + suffix);
  await tab.clock.runFor(100);
  return tab;
}
const caption = tab => tab.textContent('#cap');
const posted = tab => tab.evaluate(() => window.posted);

test('the caption follows the wall clock through the loop', async () => {
  const tab = await open('?saver#saver');
  const seen = [await caption(tab)];
  await tab.clock.fastForward(75000);
  seen.push(await caption(tab));
  await tab.clock.fastForward(1725000);
  seen.push(await caption(tab));
  assert.deepStrictEqual(seen, ['Harbour of sleeping satellites', 'Boulevard to the last sunrise', 'Harbour of sleeping satellites']);
  assert.strictEqual(await caption(await open('?saver&captions=0#saver')), '');
});

test('as a saver a 5 px move posts nothing and a key posts once', async () => {
  const tab = await open('?saver#saver');
  await tab.mouse.move(100, 100);
  await tab.mouse.move(103, 102);
  assert.deepStrictEqual(await posted(tab), []);
  await tab.keyboard.press('a');
  await tab.keyboard.press('b');
  assert.deepStrictEqual(await posted(tab), ['key']);
});

test('outside saver mode input posts nothing', async () => {
  const tab = await open('');
  await tab.mouse.move(100, 100);
  await tab.mouse.move(300, 300);
  await tab.keyboard.press('a');
  assert.deepStrictEqual(await posted(tab), []);
});
