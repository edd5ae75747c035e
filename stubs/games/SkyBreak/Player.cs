// Stand-in for Sky Break's player components and inventory (PlayerSaveData, SaveLoadRef, PlayerSkills, Skill,
// RPGstate, SerializedState, Movement, InventoryEditor, Inventory, Item, ItemProperty): plain, only the fields
// part 003 binds by name.
using System;
using System.Collections.Generic;
using UnityEngine;

public class PlayerSaveData : MonoBehaviour { }

public class SaveLoadRef : MonoBehaviour
{
    public Func<object> getDataToSave;
    public Action<object> readDataToLoad;
}

public class Skill
{
    public int name;
    public int level;
    public int levelMax;
}

public class PlayerSkills : MonoBehaviour
{
    public Skill[] skills = new Skill[0];
    public int nbOfChips;
}

public class SerializedState
{
    public float armor;
    public float armorMax;
    public float armorHealOffset;
    public float endurance;
}

public class RPGstate : MonoBehaviour
{
    public bool isPlayer;
    public SerializedState serializedState;
}

public class Movement : MonoBehaviour { }

public class InventoryEditor : MonoBehaviour
{
    public Inventory inventory;
}

public class Inventory
{
    public static int RAW_MAX;
    public static int STACK_MAX;
    public InventoryEditor parent;
    public bool isPlayer;
    public Item[] items = new Item[0];
}

public class Item
{
    public static int ID_COUNT;
    public ItemProperty.Name name;
    public int nb;
}

public class ItemProperty
{
    public enum Name { }
    public enum Family { }
    public static Dictionary<Name, ItemProperty> list = new Dictionary<Name, ItemProperty>();
    public Family family;
    public bool stackable;
    public string nameAccess;
}
