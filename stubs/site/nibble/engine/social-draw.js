// Placeholder for Nibble's src/renderer/social-draw.js: the Electron app is not rebuilt here
