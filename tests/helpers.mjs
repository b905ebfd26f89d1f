// Shared by the tests: run the built exe under mono, make throw-away folders and files.
import { spawnSync } from 'node:child_process';
import fs from 'node:fs';
import os from 'node:os';
import path from 'node:path';
import { fileURLToPath } from 'node:url';

export const repo = path.resolve(path.dirname(fileURLToPath(import.meta.url)), '..');
export const exe = path.join(repo, 'bin', 'Release', 'ORB Trader.exe');
export const env = (extra = {}) => ({ ...process.env, DT_LAUNCHER_NODE: process.execPath,
  DT_LAUNCHER_SCRIPT: path.join(repo, 'stubs', 'release.mjs'), DT_STUB_STEP_MS: '20', ...extra });

// Runs the exe to its end; json() parses what it printed.
export function run(args, extra = {}, timeout = 60000) {
  const r = spawnSync('mono', [exe, ...args], { env: env(extra), encoding: 'utf8', timeout, maxBuffer: 1 << 26 });
  return { code: r.status, out: r.stdout, err: r.stderr, json: () => JSON.parse(r.stdout) };
}

const made = [];
process.on('exit', () => made.forEach((dir) => fs.rmSync(dir, { recursive: true, force: true })));
export function tmp() {
  const dir = fs.mkdtempSync(path.join(os.tmpdir(), 'orb-test-'));
  made.push(dir);
  return dir;
}

// Writes FILE under DIR (text, or a value as JSON) and returns its path.
export function write(dir, name, content) {
  const file = path.join(dir, name);
  fs.mkdirSync(path.dirname(file), { recursive: true });
  fs.writeFileSync(file, typeof content === 'string' ? content : JSON.stringify(content));
  return file;
}
// One file in a folder of its own.
export const file = (name, content) => write(tmp(), name, content);
// JSON Lines: records as JSON, strings as they are.
export const jsonl = (...records) => records.map((r) => (typeof r === 'string' ? r : JSON.stringify(r))).join('\n') + '\n';

// A launcher install folder; with broker, the paper account has a login.
export function install({ broker = true } = {}) {
  const root = tmp(), ops = path.join(root, 'ops');
  write(root, '.managed-runtime.json', { status: 'managed', ops });
  write(ops, 'runtime/managed.json', { serverPort: 3737, release: '2026.12.1' });
  if (broker) write(ops, 'broker/paper.json', { username: 'du123' });
  return root;
}

// A product install and its data folder; with login, an IBKR login is kept.
export function product({ login = false, prototype = false } = {}) {
  const root = tmp(), data = path.join(root, 'data');
  write(root, 'product.json', { version: '1.2.0', prototype });
  if (login) write(data, 'product/login.json', { username: 'du123', account: 'paper', passwordSha256: 'ab'.repeat(32) });
  return { root, data };
}
