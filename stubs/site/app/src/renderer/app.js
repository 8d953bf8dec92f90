// Placeholder for Nibble's src/renderer/app.js: the Electron app is not rebuilt here
