// Placeholder for Nibble's src/preload.js: the Electron app is not rebuilt here
