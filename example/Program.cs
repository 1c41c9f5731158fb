// The start: does BepInEx's part (loads the plug-in) and the game's part (a solo world with one rock
// read from a scene file, hits on its pieces, console commands typed on standard input), no more.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Jotunn.Managers;
using PlsCollapse;
using UnityEngine;

new GameObject("BepInEx_Manager").AddComponent<Plugin>();
new ZNet(true);

// Scene lines, sizes full: terrain X Y Z SX SY SZ | piece X Y Z SX SY SZ | prop NAME X Y Z SX SY SZ.
var layers = new Dictionary<string, string> { ["terrain"] = "terrain", ["piece"] = "static_solid", ["prop"] = "Default" };
var rockObject = new GameObject("rock");
var pieces = new List<Collider>();
var lines = File.ReadAllLines(args[0]);
for (var i = 0; i < lines.Length; i++)
{
    var words = lines[i].Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
    {
        continue;
    }
    var numbers = words.Skip(words[0] == "prop" ? 2 : 1)
        .Select(w => float.TryParse(w, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : float.NaN).ToArray();
    if (!layers.TryGetValue(words[0], out var layer) || numbers.Length != 6 || numbers.Any(float.IsNaN))
    {
        Console.Error.WriteLine(args[0] + ", line " + (i + 1) + ": cannot read '" + lines[i] + "'");
        return 1;
    }
    var obj = new GameObject(words[0] == "prop" ? words[1] : words[0]) { layer = LayerMask.NameToLayer(layer) };
    obj.transform.position = new Vector3(numbers[0], numbers[1], numbers[2]);
    var box = obj.AddComponent<BoxCollider>();
    box.size = new Vector3(numbers[3], numbers[4], numbers[5]);
    if (words[0] == "piece")
    {
        obj.transform.parent = rockObject.transform;
        pieces.Add(box);
    }
}
var rock = rockObject.AddComponent<MineRock5>();

string input;
while ((input = Console.ReadLine()) != null)
{
    var words = input.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
    {
        continue;
    }
    if (words[0] == "hit")
    {
        if (words.Length != 2 || !int.TryParse(words[1], out var index) || index < 0 || index >= pieces.Count)
        {
            Console.WriteLine("No piece '" + string.Join(" ", words.Skip(1)) + "': pieces are 0 to " + (pieces.Count - 1));
            continue;
        }
        rock.BreakArea(index);
        var numbered = pieces.Select((piece, n) => (piece, n)).ToList();
        Console.WriteLine("Standing: " + string.Join(" ", numbered.Where(p => p.piece.enabled).Select(p => p.n)) +
            "; fallen: " + string.Join(" ", numbered.Where(p => !p.piece.enabled).Select(p => p.n)));
        continue;
    }
    var command = CommandManager.Instance.CustomCommands.FirstOrDefault(c => c.Name == words[0]);
    if (command == null)
    {
        Console.WriteLine("Unknown command: " + words[0]);
        continue;
    }
    command.Run(words.Skip(1).ToArray(), new Terminal());
}
return 0;
