// Placeholder for Nibble's src/settings.js: the Electron app is not rebuilt here
