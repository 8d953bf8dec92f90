// Placeholder for Nibble's src/main.js: the Electron app is not rebuilt here
