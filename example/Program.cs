/*
 * Does the host's part for the mod: MelonLoader's (find, create and call the mod) and the game's
 * (frames, key presses, clicks). Each line of standard input is one command for Host.
 */
using System;

var host = new Example.Host();
string? line;
while ((line = Console.ReadLine()) != null && host.Run(line)) { }
host.Quit();
