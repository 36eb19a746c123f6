// Stand-in for Rewired (input from game controllers; no device here): the players and map categories of
// the game's Input Manager, and a button press (Press) for the console and the tests.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Rewired
{
    public static class ReInput
    {
        public static bool isReady => true;
        public static PlayerHelper players { get; private set; } = new PlayerHelper();

        // Fresh players, as the Input Manager starts them
        public static void Reset() => players = new PlayerHelper();
    }

    public class PlayerHelper
    {
        public IList<Player> Players { get; } = Enumerable.Range(0, 8).Select(id => new Player()).ToList();
        public int playerCount => Players.Count;
        public Player GetPlayer(int playerId) => Players[playerId];
    }

    public class Player
    {
        // The map category of each action: JoinGame is START; Option1 to Option4 are Y, X, B and A
        static readonly Dictionary<string, string> categories = new Dictionary<string, string>
        {
            ["JoinGame"] = "Assignment", ["Option1"] = "Default", ["Option2"] = "Default", ["Option3"] = "Default", ["Option4"] = "Default",
        };

        public readonly ControllerHelper controllers = new ControllerHelper();
        readonly Dictionary<string, int> pressedFrames = new Dictionary<string, int>();

        // Not Rewired's: the action's button is pressed in the next frame
        public void Press(string actionName) => pressedFrames[actionName] = Engine.frame + 1;

        public bool GetButtonDown(string actionName) =>
            pressedFrames.TryGetValue(actionName, out int frame) && frame == Engine.frame && controllers.maps.enabled.Contains(categories[actionName]);

        public class ControllerHelper
        {
            public readonly MapHelper maps = new MapHelper();
        }

        public class MapHelper
        {
            internal readonly HashSet<string> enabled = new HashSet<string> { "Assignment" };

            public void SetMapsEnabled(bool state, string categoryName)
            {
                if (state) enabled.Add(categoryName);
                else enabled.Remove(categoryName);
            }
        }
    }
}
