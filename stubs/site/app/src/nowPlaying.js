// Placeholder for Nibble's src/nowPlaying.js: the Electron app is not rebuilt here
