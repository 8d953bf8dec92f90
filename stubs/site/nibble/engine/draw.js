// Placeholder for Nibble's src/renderer/draw.js: the Electron app is not rebuilt here
