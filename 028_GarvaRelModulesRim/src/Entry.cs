/*
 * Mod entry point that waits until RimWorld's long-event loading finishes, then creates a
 * persistent Unity GameObject carrying the Plugin component.
 */
using System;
using UnityEngine;
using Verse;

namespace GarvaRel.Modules.Rim
{
	public sealed class Entry : Mod
	{
		public Entry(ModContentPack content) : base(content)
		{
			LongEventHandler.ExecuteWhenFinished(delegate
			{
				var host = new GameObject("Lanrenix RimWorld singleplayer");
				UnityEngine.Object.DontDestroyOnLoad(host);
				host.AddComponent<Plugin>();
			});
		}
	}
}
