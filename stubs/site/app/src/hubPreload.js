// Placeholder for Nibble's src/hubPreload.js: the Electron app is not rebuilt here
