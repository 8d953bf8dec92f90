// Placeholder for Nibble's src/helper/WinWatch.cs: the Electron app is not rebuilt here
