// Placeholder for Nibble's src/renderer/pet.js: the Electron app is not rebuilt here
