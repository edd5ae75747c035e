// Stand-in for Slay the Spire 2's run and combat-room nodes (Godot nodes): plain, only the members part 005
// names. Creating a node needs the Godot engine, which the stand-in does not replace.
using System.Collections.Generic;
using Godot;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Nodes.Rooms;
using MegaCrit.Sts2.Core.Runs;

namespace MegaCrit.Sts2.Core.Nodes
{
    public class NRun : Node
    {
        public static NRun Instance { get; private set; }
        public NCombatRoom CombatRoom { get; private set; }

        public static NRun Create(RunState state) { Instance = new NRun(); return Instance; }
    }
}

namespace MegaCrit.Sts2.Core.Nodes.Rooms
{
    public class NCombatRoom : Node
    {
        private readonly Dictionary<Creature, Node> creatureNodes = new Dictionary<Creature, Node>();

        public Node GetCreatureNode(Creature creature) { return creatureNodes.TryGetValue(creature, out var node) ? node : null; }
    }
}
