// Placeholder for Nibble's src/renderer/wardrobe.js: the Electron app is not rebuilt here
