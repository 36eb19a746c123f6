// The Unity player's part: builds the scene, starts the server and runs the game on the stand-ins,
// driven by lines read from standard input; after each line it prints the shown screen.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rewired;
using UnityEngine;
using UnityEngine.UIElements;

public static class Program
{
    static readonly Dictionary<Color, string> colors = new Dictionary<Color, string> { [Color.white] = "white", [Color.green] = "green", [Color.red] = "red" };

    public static void Main() => Run(Console.In, Console.Out);

    public static void Run(TextReader input, TextWriter output)
    {
        Scene.Build();
        // Empty at first, so the first pass runs no command but still plays 0.1 s and prints the
        // opening screen.
        string line = string.Empty;
        // Ends when input runs out, because ReadLine gives null, or once the game has called
        // Application.Quit.
        while (!Engine.quit && line != null)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            VisualElement root = UI.instance.GetComponent<UIDocument>().rootVisualElement;
            switch (words.FirstOrDefault())
            {
                case "click":
                    // click NAME: of all buttons with that name, only the first displayed one gets
                    // the click; if none is displayed, nothing happens.
                    root.Query<Button>(words[1]).FirstOrDefault(button => button.displayed)?.SendEvent(new ClickEvent());
                    break;
                case "select":
                    MultiColumnListView list = root.Q<MultiColumnListView>();
                    // select N: the first list in the tree gets index N and then a click, which
                    // its click callbacks can read through selectedItem.
                    list.selectedIndex = int.Parse(words[1]);
                    list.SendEvent(new ClickEvent());
                    break;
                case "press":
                    // press PLAYER ACTION: the press counts in the next frame, which the step
                    // below always runs.
                    ReInput.players.GetPlayer(int.Parse(words[1])).Press(words[2]);
                    break;
                case "wait":
                    // wait SECONDS, parsed with the invariant culture so that 0.5 reads the same
                    // in any locale.
                    Engine.Run(float.Parse(words[1], System.Globalization.CultureInfo.InvariantCulture));
                    break;
            }
            // 0.1 s rounds to 6 frames of 1/60 s each.
            Engine.Run(0.1f);
            // No screen is printed after a quit, and each printed screen ends with a line holding
            // only --.
            if (!Engine.quit) output.Write(Screen(root) + "--\n");
            line = input.ReadLine();
        }
    }

    // The text of the shown labels, buttons and list rows
    public static string Screen(VisualElement element)
    {
        // A hidden element drops its whole subtree, because its children are never visited.
        if (element.style.display == DisplayStyle.None) return string.Empty;
        // Each row is its cells' texts joined by bars, for example "row 0: a | b".
        if (element is MultiColumnListView list)
            return string.Concat(list.children.Select((row, index) => $"row {index}: {string.Join(" | ", row.children.Select(cell => ((Label)cell).text))}\n"));
        if (element is Button button) return $"[{button.name}] {button.text}{(button.enabledInHierarchy ? "" : " (disabled)")}\n";
        // A label with a set color gets the color's name from colors, for example "score: 3
        // (green)".
        if (element is Label label) return $"{label.name}: {label.text}{(label.style.color is StyleColor color ? $" ({colors[color.value]})" : "")}\n";
        return string.Concat(element.children.Select(Screen));
    }
}
