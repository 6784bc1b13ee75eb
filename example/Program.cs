// Plays the host: loads the plug-in, loads the level, then reads lines from standard input:
// `NAME: chat text`, `wait SECONDS`, `walk NAME X Z`.
using System;
using System.Globalization;
using System.IO;
using UnityEngine;

Host.Start(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx"));
Host.LoadLevel();
string line;
while ((line = Console.ReadLine()) != null)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    float Number(int i) => float.Parse(words[i], CultureInfo.InvariantCulture);
    if (words[0] == "wait" && words.Length == 2)
    {
        Simulation.Run(Number(1));
        foreach (PhysGrabCart cart in UnityEngine.Object.FindObjectsOfType<PhysGrabCart>())
            Console.WriteLine("[cart] " + cart.name + " at " + cart.transform.position);
    }
    else if (words[0] == "walk" && words.Length == 4) Host.Walk(words[1], Number(2), Number(3));
    else if (line.Contains(':')) Host.Say(line.Substring(0, line.IndexOf(':')).Trim(), line.Substring(line.IndexOf(':') + 1).Trim());
    else Console.WriteLine("? " + line);
}
