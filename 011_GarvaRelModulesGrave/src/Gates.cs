/*
 * Plain data holders: Effect keeps an owner, epochs, a ticket and a resource's prior value;
 * ContinuousScope keeps an item, its context objects and prior durability.
 */
using HarmonyLib;
using UnityEngine;
namespace GarvaRel.Modules.Grave {
 internal sealed class Effect { internal World Owner; internal long Epoch, ActionEpoch; internal AdmissionTicket Ticket; internal bool Partial; internal string Resource; internal float Before; }
 internal sealed class ContinuousScope { internal World Owner; internal Item Item; internal object Inventory, Secondary, Definition, Params; internal float DurabilityBefore; }
}
