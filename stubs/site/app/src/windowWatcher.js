// Placeholder for Nibble's src/windowWatcher.js: the Electron app is not rebuilt here
