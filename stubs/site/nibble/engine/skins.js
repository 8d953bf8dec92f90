// Placeholder for Nibble's src/skins.js: the Electron app is not rebuilt here
