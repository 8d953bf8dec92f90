// Placeholder for Nibble's src/renderer/lines.js: the Electron app is not rebuilt here
