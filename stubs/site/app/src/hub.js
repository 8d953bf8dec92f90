// Placeholder for Nibble's src/hub.js: the Electron app is not rebuilt here
