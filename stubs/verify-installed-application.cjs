// Stand-in for the app's check of an installed copy (app/launcher/verify-installed-application.cjs), run by the
// runtime as plain Node: it writes what it finds in the copy it sits in to --output, and exits 0 when all is found.
'use strict';
const fs = require('fs'), path = require('path');

const app = path.join(__dirname, '..');
const result = { app, packageJson: false };
try { result.packageJson = !!JSON.parse(fs.readFileSync(path.join(app, 'package.json'), 'utf8')); } catch {}
const output = (process.argv.find((arg) => arg.startsWith('--output=')) || '').slice(9);
fs.mkdirSync(path.dirname(output), { recursive: true });
fs.writeFileSync(output, JSON.stringify(result));
process.exit(result.packageJson ? 0 : 1);
