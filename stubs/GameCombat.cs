// Stand-in for the game's own actor and combat types (movers, characters, NPCs, spells, buffs, the combat controller, tutorials):
// the members the plug-in uses, plain. Not the game.
// Positions are pixels, 16 to a tile, y negative going down (row = -y / 16). velocity is the displacement of the next step.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// A base class (not an interface) so that its concrete collision checks can be patched.
public abstract class IMovable
{
    public Vector2 pos, velocity;
    public Direction direction = Direction.South;
    public abstract int GetColliderWidth();
    public abstract int GetColliderHeight();
    // The collider box centred on pos.
    public RectInt GetColliderRectInt() { return ColliderAt(pos); }
    RectInt ColliderAt(Vector2 p) { int w = GetColliderWidth(), h = GetColliderHeight(); return new RectInt((int)Math.Floor(p.x - w / 2f), (int)Math.Floor(p.y - h / 2f), w, h); }

    // True when the collider, moved by velocity, would have a corner on an obstacle tile (or off the map).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PreventTileCollision(DungeonInstance instance)
    {
        if ((velocity.x == 0f && velocity.y == 0f) || instance == null || instance.map == null) return false;
        Vector2 n = new Vector2(pos.x + velocity.x, pos.y + velocity.y);
        float hw = GetColliderWidth() / 2f, hh = GetColliderHeight() / 2f, e = 0.01f;
        return instance.map.IsObstacle(n.x - hw, n.y - hh + e) || instance.map.IsObstacle(n.x + hw - e, n.y - hh + e)
            || instance.map.IsObstacle(n.x - hw, n.y + hh - e) || instance.map.IsObstacle(n.x + hw - e, n.y + hh - e);
    }

    // True when the collider, moved by velocity, would overlap another NPC's collider (NPCs without a collider and memories do not block).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PreventNpcCollision(DungeonInstance instance)
    {
        if ((velocity.x == 0f && velocity.y == 0f) || instance == null) return false;
        RectInt a = ColliderAt(new Vector2(pos.x + velocity.x, pos.y + velocity.y));
        foreach (NpcInstance n in instance.npcInstances)
        {
            if (n == null || ReferenceEquals(n, this) || n.def == null || n.def.colliderWidth == 0 || n.def.colliderHeight == 0 || n.def.category == NpcLibrary.NpcCategory.Memory) continue;
            if (n.combatState == ActorInstance.CombatStates.Hidden) continue;
            RectInt b = n.GetColliderRectInt();
            if (a.xMin < b.xMax && b.xMin < a.xMax && a.yMin < b.yMax && b.yMin < a.yMax) return true;
        }
        return false;
    }
}

public abstract class ActorInstance : IMovable
{
    public enum CombatStates { NotTakingAction, TakingAction, MovingToDestination, MovingToTargetToAttack, Hidden }
    public int hp, maxHp;
    public bool inCombat;
    public CombatStates combatState;
    public ActorInstance target;
    public Spell currentSpell;
    public List<BuffInstance> buffInstances = new List<BuffInstance>();
    public Vector2Int? destinationTile, firstTileOnPath;
    public int directionChangeCounter, animationFrame, animationFrame2, animationFrame3;
    public List<Spell> actionQueue = new List<Spell>();
    public float castTimeElapsed;

    public abstract string GetCombatName();
    public int GetMaxHP() { return maxHp; }
    public bool IsInCombat() { return inCombat; }
    public CombatStates GetCurrentState() { return combatState; }
    // Extra tiles around a big actor: 0 for one tile, 1 for two tiles wide.
    public int GetCombatTileBuffer() { return Math.Max(0, (GetColliderWidth() - 1) / 16); }
    public void ApplyBuff(BuffInstance buff) { buff.target = this; buffInstances.Add(buff); }
    // The damage this actor takes from a hit: lowers hp (not below 0) and returns what was taken.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int TakeDamage(int damage) { int taken = Math.Max(0, Math.Min(damage, hp)); hp -= taken; return taken; }
}

public class CharacterInstance : ActorInstance
{
    public CharacterLibrary.Definition def;
    public int level = 1, mp, maxMp, fury;
    public ActorInstance fightTarget;
    public Spell autocast;
    public bool isRunning, isNonCombat;
    public string[] equipment = new string[5];
    public List<string> skills = new List<string>();
    public override string GetCombatName() { return def.displayName; }
    public override int GetColliderWidth() { return def.colliderWidth; }
    public override int GetColliderHeight() { return def.colliderHeight; }
    public int GetMaxMP(bool withEquipment) { return maxMp; }
    public int GetMP() { return mp; }
    public void ResetDestination() { destinationTile = null; firstTileOnPath = null; }
}

public static class NpcLibrary
{
    public enum NpcCategory { None, Enemy, Memory }
    public class Definition
    {
        public string name, monsterDefinitionName;
        public NpcCategory category;
        public int colliderWidth = 14, colliderHeight = 14;
        public float walkSpeed, attackInterval = 1f;
    }
}

public class NpcInstance : ActorInstance
{
    public NpcLibrary.Definition def;
    public DungeonMap.Npc mapDef;
    public override string GetCombatName() { return def.name; }
    public override int GetColliderWidth() { return def.colliderWidth; }
    public override int GetColliderHeight() { return def.colliderHeight; }
    public bool IsStationary() { return def.walkSpeed <= 0f; }
    // Enemies are enemies of everyone who is not an enemy.
    public bool IsEnemyOf(ActorInstance other) { bool meEnemy = def.category == NpcLibrary.NpcCategory.Enemy; bool otherEnemy = other is NpcInstance n && n.def.category == NpcLibrary.NpcCategory.Enemy; return other != null && meEnemy != otherEnemy; }
    // Pixels per step this NPC walks.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMoveSpeed() { return def.walkSpeed; }
    // Seconds between this NPC's attacks.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackInterval() { return def.attackInterval; }
}

public class Spell
{
    public enum Ranges { Melee, Ranged }
    public enum ExecuteResults { Success, NoTarget }
    public string name, description;
    public Ranges range;
    public int power;
    public BuffLibrary.Definition buff;
    public string GetDescription(CharacterInstance who) { return description; }
    // Hits the actor's target for power damage.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ExecuteResults Execute(ActorInstance actor)
    {
        if (actor == null || actor.target == null) return ExecuteResults.NoTarget;
        if (power > 0) actor.target.TakeDamage(power);
        return ExecuteResults.Success;
    }
    // The buff this spell gives, as a new copy: its length is tickCount ticks of framesPerTick frames.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public BuffLibrary.Definition GetBuff(CharacterInstance caster) { return buff == null ? null : new BuffLibrary.Definition { id = buff.id, tickCount = buff.tickCount, framesPerTick = buff.framesPerTick }; }
}

public static class BuffLibrary { public class Definition { public string id; public int tickCount, framesPerTick; } }

public class BuffInstance
{
    public ActorInstance target;
    public BuffLibrary.Definition def;
    public int frames;
    public BuffInstance(GameMaster gm, ActorInstance.CombatStates state, ActorInstance target, Spell spell) { this.target = target; }
    // One frame of the buff; after tickCount * framesPerTick frames it comes off its target.
    public void Tick() { frames++; if (def == null || frames >= def.tickCount * def.framesPerTick) target?.buffInstances.Remove(this); }
}

public class MonsterGroupInstance
{
    public List<NpcInstance> npcs = new List<NpcInstance>();
    public RectInt combatBounds;
    public RectInt GetCombatBoundsTiles() { return combatBounds; }
}

public class TutorialScript
{
    public abstract class Item { }
    public class MessageItem : Item { }
    public class TitleItem : Item { }
}

public class TutorialController
{
    public enum ForceTutorialActions { None }
    public ForceTutorialActions forceTutorialAction;
    public TutorialScript.Item currentItem;
}

public class CombatController
{
    public enum States { None, Menu }
    public enum MenuStates { Start, Combat, SelectSkillElement, SelectSkill, UseSkill, SelectItem, SelectPartyOrder, SelectItemTarget, SelectSkillTarget, SelectAttackTarget, SelectTargetStart, SelectMoveSpot, SelectFleeSpot, SelectAnalyzeTarget }
    public class MenuItem { public string text, description; public bool gray; public object tag; }
    public class PostCombatMessage { public string text; }

    readonly DungeonInstance dungeon;
    public bool active, menuLocked, commandsLocked, clockRunning, enemiesFrozen;
    public States state;
    public MenuStates menuState;
    public int menuTop, menuSelection, currentPostCombatMessage;
    public float spamPreventionTimer;
    public List<MenuItem> menuItems = new List<MenuItem>();
    public List<NpcInstance> npcs = new List<NpcInstance>();
    public List<PostCombatMessage> postCombatMessages = new List<PostCombatMessage>();
    public MonsterGroupInstance monsterGroup;
    public TutorialController tutorialController;

    public CombatController(DungeonInstance dungeon) { this.dungeon = dungeon; }

    // Inside the fight's bounds, not an obstacle, and no other actor on the tile.
    public bool IsMoveDestinationValid(Vector2Int tile, ActorInstance actor)
    {
        if (monsterGroup != null && !Util.RectIntContains(monsterGroup.GetCombatBoundsTiles(), tile)) return false;
        if (dungeon != null && dungeon.pathfinder.IsCenterPosObstacle(Util.ToPixelPos(tile))) return false;
        foreach (var n in npcs) if (n != actor && n.hp > 0 && Util.ToCombatTile(n.pos) == tile) return false;
        return true;
    }
    // Reports one actor's defeat: it leaves the fight.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnActorDefeated(ActorInstance actor) { actor.combatState = ActorInstance.CombatStates.Hidden; actor.inCombat = false; }
    void StartCombatMenu() { state = States.Menu; menuState = MenuStates.Combat; menuTop = menuSelection = 0; }
    // Uses command slot index: its character casts its spell at enemy number target.
    bool UseCommand(int index)
    {
        var gm = UnityEngine.Object.FindObjectOfType<GameMaster>();
        CommandSetup cs = gm == null || gm.gameData == null ? null : gm.gameData.commandSetups[index];
        if (cs == null) return false;
        CharacterInstance c = gm.gameData.GetCharacterByDefaultName(cs.characterName);
        Spell spell;
        if (c == null || !SpellLibrary.Lib.TryGetValue(cs.spellName, out spell)) return false;
        if (cs.target >= 0 && cs.target < npcs.Count) c.target = npcs[cs.target];
        c.currentSpell = spell;
        spell.Execute(c);
        return true;
    }
}
