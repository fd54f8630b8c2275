#!/usr/bin/env node
// Stand-in for the bower-dependency-tree helper, written for this project: it is on no registry here.
// It covers only what the resolver's BowerService runs, in the folder of bower.json:
//   bower-dependency-tree -l error [name#target ...] [other options, ignored]
// With no endpoint it prints the tree of bower.json's dependencies and devDependencies; with
// endpoints (the resolver's partial mode) the tree of each named component. Components are read
// from the installed ones (<directory of .bowerrc, default bower_components>/<name>/.bower.json or
// bower.json), or else, for a dependency whose source is a local folder (as bower does, relative
// to the project folder; also tried relative to the folder that names it), from that folder's
// bower.json (version "*" when it has none). Anything else is not found: exit 1, as bower fails.
// Output, one component a line, four spaces deeper per level:
//   -- (dependencies)
//   +-- name#version
//       +-- child#version
//   -- (devDependencies)
//   +-- name#version
'use strict';
const fs = require('fs');
const path = require('path');

const cwd = process.cwd();
const fail = (code, msg) => { process.stderr.write(`bower ${code}  ${msg}\n`); process.exit(1); };

function readJson(file) {
  try { return JSON.parse(fs.readFileSync(file, 'utf8')); }
  catch (e) { return fail('EMALFORMED', `Failed to read ${file}: ${e.message}`); }
}

const endpoints = [];
const args = process.argv.slice(2);
for (let i = 0; i < args.length; i++) {
  if (args[i] === '-v' || args[i] === '--version') { process.stdout.write('0.1.0\n'); process.exit(0); }
  if (args[i] === '-l' || args[i] === '--loglevel' || args[i] === '--config') { i++; continue; }
  if (args[i].startsWith('-')) continue;
  endpoints.push(args[i]);
}

const rcFile = path.join(cwd, '.bowerrc');
const rc = fs.existsSync(rcFile) ? readJson(rcFile) : {};
const componentsDir = path.resolve(cwd, rc.cwd || '.', rc.directory || 'bower_components');

// A dependency's source: "owner/repo#1.0", "^1.2.0", "../libs/a", "file:///x/a#1.0", "a=../libs/a".
function localFolder(spec, namingDir) {
  const source = String(spec).replace(/^[^=/#]+=/, '').split('#')[0].replace(/^file:\/\//, '').replace(/^~(?=\/)/, process.env.HOME);
  if (!/^(\.|\/)/.test(source)) return null;
  const dirs = [cwd, namingDir].map((base) => path.resolve(base, source));
  return dirs.find((dir) => fs.existsSync(path.join(dir, 'bower.json'))) || null;
}

// -> { name, version, dependencies, dir } or exit 1
function component(name, spec, namingDir) {
  const installed = path.join(componentsDir, name);
  for (const f of ['.bower.json', 'bower.json']) {
    const file = path.join(installed, f);
    if (fs.existsSync(file)) return meta(readJson(file), name, installed);
  }
  const dir = localFolder(spec, namingDir);
  if (dir) return meta(readJson(path.join(dir, 'bower.json')), name, dir);
  return fail('ENOTFOUND', `Package ${name}#${spec} not found: it is not installed in ${componentsDir} and is not a local folder`);
}

function meta(json, name, dir) {
  // An unversioned component (a local folder without "version") prints as name#* rather than name#.
  return { name, version: json.version || json._release || '*', dependencies: json.dependencies || {}, dir };
}

function print(lines, c, depth, onPath) {
  lines.push(`${'    '.repeat(depth)}+-- ${c.name}#${c.version}`);
  onPath.add(c.name);
  for (const [name, spec] of Object.entries(c.dependencies)) {
    if (!onPath.has(name)) print(lines, component(name, spec, c.dir), depth + 1, onPath);
  }
  onPath.delete(c.name);
}

const lines = [];
if (endpoints.length) {
  for (const e of endpoints) {
    const [name, ...target] = e.replace(/^[^=#]+=/, '').split('#');
    print(lines, component(name, target.join('#') || '*', cwd), 0, new Set());
  }
} else {
  const manifest = path.join(cwd, 'bower.json');
  if (!fs.existsSync(manifest)) fail('ENOENT', `No bower.json present in ${cwd}`);
  const json = readJson(manifest);
  for (const [section, deps] of [['dependencies', json.dependencies], ['devDependencies', json.devDependencies]]) {
    const entries = Object.entries(deps || {});
    if (!entries.length) continue;
    lines.push(`-- (${section})`);
    for (const [name, spec] of entries) print(lines, component(name, spec, cwd), 0, new Set());
  }
}
process.stdout.write(lines.join('\n') + (lines.length ? '\n' : ''));
