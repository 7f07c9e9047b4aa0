/*
 * Stand-in for the host game: defs and the def database. The host's own defs (the DefOf classes)
 * are made here; a mod's defs are read from the XML files in its Defs/ folder, each element
 * naming a def class and each child a field, with Class="..." for a polymorphic entry.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using RimWorld;
using RimWorld.Planet;

namespace Verse
{
    public class Def
    {
        public string defName;
        public string label;

        public override string ToString() => defName;

        internal static T Make<T>(string name, Action<T> fill = null) where T : Def, new()
        {
            var def = new T { defName = name, label = name };
            fill?.Invoke(def);
            DefDatabase<T>.Add(def);
            return def;
        }
    }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly Dictionary<string, T> defs = new Dictionary<string, T>();

        public static IEnumerable<T> AllDefs => defs.Values;
        /// <summary>
        /// A second def with the same defName replaces the first here without any message; RimWorld
        /// logs an error for a duplicate def name.
        /// </summary>
        public static void Add(T def) => defs[def.defName] = def;

        public static T GetNamedSilentFail(string defName) =>
            defName != null && defs.TryGetValue(defName, out T def) ? def : null;

        public static T GetNamed(string defName)
        {
            T def = GetNamedSilentFail(defName);
            if (def == null) Log.Error($"Failed to find {typeof(T).Name} named {defName}.");
            return def;
        }
    }

    /// <summary>
    /// Reads every Defs/*.xml file of a mod into the def databases.
    /// </summary>
    public static class DefXmlLoader
    {
        public static void LoadFolder(string defsDir)
        {
            if (!Directory.Exists(defsDir)) return;
            foreach (string file in Directory.GetFiles(defsDir, "*.xml", SearchOption.AllDirectories).OrderBy(f => f))
            {
                foreach (XElement el in XDocument.Load(file).Root.Elements())
                {
                    Type type = GenTypes.GetTypeByName(el.Name.LocalName);
                    // Attributes other than Class are ignored here, so an element marked
                    // Abstract="True" is still added as a def and ParentName inheritance is not
                    // applied, unlike RimWorld.
                    if (type == null || !typeof(Def).IsAssignableFrom(type))
                    {
                        Log.Error($"Unknown def type {el.Name.LocalName} in {file}.");
                        continue;
                    }
                    var def = (Def)Fill(Activator.CreateInstance(type), el);
                    typeof(DefDatabase<>).MakeGenericType(type).GetMethod("Add").Invoke(null, new object[] { def });
                }
            }
        }

        private static object Fill(object obj, XElement el)
        {
            foreach (XElement child in el.Elements())
            {
                var field = obj.GetType().GetField(child.Name.LocalName);
                if (field == null)
                {
                    Log.Error($"{obj.GetType().Name} has no field {child.Name.LocalName}.");
                    continue;
                }
                field.SetValue(obj, Parse(field.FieldType, child));
            }
            return obj;
        }

        private static object Parse(Type type, XElement el)
        {
            string cls = el.Attribute("Class")?.Value;
            if (cls != null) return Fill(Activator.CreateInstance(GenTypes.GetTypeByName(cls)), el);
            if (type == typeof(Type)) return GenTypes.GetTypeByName(el.Value.Trim());
            if (type == typeof(string)) return el.Value;
            if (type.IsEnum) return Enum.Parse(type, el.Value.Trim());
            if (type.IsPrimitive) return Convert.ChangeType(el.Value.Trim(), type, CultureInfo.InvariantCulture);
            // A def reference is looked up as soon as its field is read, so the named def must
            // already be in its database, from a DefOf class or an earlier element or file, or the
            // field gets null and an error is logged; RimWorld instead resolves cross-references
            // after all defs are loaded.
            if (typeof(Def).IsAssignableFrom(type))
                return typeof(DefDatabase<>).MakeGenericType(type).GetMethod("GetNamed").Invoke(null, new object[] { el.Value.Trim() });
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (XElement li in el.Elements("li")) list.Add(Parse(type.GetGenericArguments()[0], li));
                return list;
            }
            return Fill(Activator.CreateInstance(type), el);
        }
    }

    public static class GenTypes
    {
        /// <summary>
        /// Finds a type by full name, or by short name in the host's and the mods' namespaces.
        /// </summary>
        public static Type GetTypeByName(string name)
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t = asm.GetType(name);
                if (t != null) return t;
                foreach (string ns in new[] { "Verse", "RimWorld", "RimWorld.Planet" })
                {
                    t = asm.GetType(ns + "." + name);
                    if (t != null) return t;
                }
            }
            return null;
        }
    }

    public enum ThingCategory { None, Pawn, Item, Building, Plant }

    public class ThingDef : Def
    {
        public ThingCategory category = ThingCategory.Item;
        public TechLevel techLevel = TechLevel.Undefined;
        public Type thingClass = typeof(Thing);
        public bool MadeFromStuff;

        /// <summary>
        /// Here only the category decides; RimWorld's IsEdifice reads the isEdifice flag of the
        /// def's building properties.
        /// </summary>
        public bool IsEdifice() => category == ThingCategory.Building;
    }

    public class PawnKindDef : Def { }
    public class MessageTypeDef : Def { }

    public class LetterDef : Def
    {
        public Type letterClass = typeof(ChoiceLetter);
    }

    public class MapGeneratorDef : Def
    {
        public List<GenStep> genSteps = new List<GenStep>();
    }

    public abstract class GenStep
    {
        public abstract int SeedPart { get; }
        public abstract void Generate(Map map, GenStepParams parms);
    }

    public struct GenStepParams { }
}

namespace RimWorld
{
    using Verse;

    public enum TechLevel { Undefined, Animal, Neolithic, Medieval, Industrial, Spacer, Ultra, Archotech }

    public class FactionDef : Def
    {
        public bool isPlayer;
        public bool permanentEnemy;
        public bool hidden;
        public TechLevel techLevel = TechLevel.Industrial;
    }

    public class WorldObjectDef : Def
    {
        public Type worldObjectClass = typeof(WorldObject);
        public MapGeneratorDef mapGenerator;
    }

    public class SkillDef : Def { }
    public class PawnsArrivalModeDef : Def { }
    public class RaidStrategyDef : Def { }
    public class PawnGroupKindDef : Def { }

    public class IncidentDef : Def
    {
        public Type workerClass;
        private IncidentWorker worker;

        public IncidentWorker Worker
        {
            get
            {
                if (worker == null)
                {
                    worker = (IncidentWorker)Activator.CreateInstance(workerClass);
                    worker.def = this;
                }
                return worker;
            }
        }
    }

    public static class LetterDefOf
    {
        public static readonly LetterDef ThreatBig = Def.Make<LetterDef>("ThreatBig");
        public static readonly LetterDef ThreatSmall = Def.Make<LetterDef>("ThreatSmall");
        public static readonly LetterDef NeutralEvent = Def.Make<LetterDef>("NeutralEvent");
        public static readonly LetterDef PositiveEvent = Def.Make<LetterDef>("PositiveEvent");
        public static readonly LetterDef NegativeEvent = Def.Make<LetterDef>("NegativeEvent");
    }

    public static class MessageTypeDefOf
    {
        public static readonly MessageTypeDef RejectInput = Def.Make<MessageTypeDef>("RejectInput");
        public static readonly MessageTypeDef NegativeEvent = Def.Make<MessageTypeDef>("NegativeEvent");
        public static readonly MessageTypeDef NeutralEvent = Def.Make<MessageTypeDef>("NeutralEvent");
        public static readonly MessageTypeDef PositiveEvent = Def.Make<MessageTypeDef>("PositiveEvent");
    }

    public static class ThingDefOf
    {
        public static readonly ThingDef Silver = Def.Make<ThingDef>("Silver");
        public static readonly ThingDef Steel = Def.Make<ThingDef>("Steel");
        public static readonly ThingDef Plasteel = Def.Make<ThingDef>("Plasteel");
        public static readonly ThingDef BlocksGranite = Def.Make<ThingDef>("BlocksGranite");
        public static readonly ThingDef WoodLog = Def.Make<ThingDef>("WoodLog");
        public static readonly ThingDef Human = Def.Make<ThingDef>("Human", d => { d.category = ThingCategory.Pawn; d.thingClass = typeof(Pawn); });
        public static readonly ThingDef Wall = Def.Make<ThingDef>("Wall", d => { d.category = ThingCategory.Building; d.MadeFromStuff = true; });
        public static readonly ThingDef Turret_MiniTurret = Def.Make<ThingDef>("Turret_MiniTurret", d => { d.category = ThingCategory.Building; d.techLevel = TechLevel.Industrial; });
        public static readonly ThingDef Plant_Grass = Def.Make<ThingDef>("Plant_Grass", d => d.category = ThingCategory.Plant);
        public static readonly ThingDef Gun_AssaultRifle = Def.Make<ThingDef>("Gun_AssaultRifle", d => { d.thingClass = typeof(ThingWithComps); d.techLevel = TechLevel.Industrial; });
        public static readonly ThingDef Gun_ChargeRifle = Def.Make<ThingDef>("Gun_ChargeRifle", d => { d.thingClass = typeof(ThingWithComps); d.techLevel = TechLevel.Spacer; });
        public static readonly ThingDef Apparel_ShieldBelt = Def.Make<ThingDef>("Apparel_ShieldBelt", d => { d.thingClass = typeof(Apparel); d.techLevel = TechLevel.Spacer; });
    }

    public static class SkillDefOf
    {
        public static readonly SkillDef Social = Def.Make<SkillDef>("Social");
    }

    public static class PawnKindDefOf
    {
        public static readonly PawnKindDef Colonist = Def.Make<PawnKindDef>("Colonist");
    }

    public static class PawnsArrivalModeDefOf
    {
        public static readonly PawnsArrivalModeDef EdgeWalkIn = Def.Make<PawnsArrivalModeDef>("EdgeWalkIn");
        public static readonly PawnsArrivalModeDef EdgeDrop = Def.Make<PawnsArrivalModeDef>("EdgeDrop");
    }

    public static class RaidStrategyDefOf
    {
        public static readonly RaidStrategyDef ImmediateAttack = Def.Make<RaidStrategyDef>("ImmediateAttack");
        public static readonly RaidStrategyDef StageThenAttack = Def.Make<RaidStrategyDef>("StageThenAttack");
        public static readonly RaidStrategyDef SiegeMechanized = Def.Make<RaidStrategyDef>("SiegeMechanized");
    }

    public static class PawnGroupKindDefOf
    {
        public static readonly PawnGroupKindDef Combat = Def.Make<PawnGroupKindDef>("Combat");
    }

    public static class IncidentDefOf
    {
        public static readonly IncidentDef RaidEnemy = Def.Make<IncidentDef>("RaidEnemy", d => d.workerClass = typeof(IncidentWorker_RaidEnemy));
        public static readonly IncidentDef TraderCaravanArrival = Def.Make<IncidentDef>("TraderCaravanArrival", d => d.workerClass = typeof(IncidentWorker_TraderCaravanArrival));
        public static readonly IncidentDef RaidFriendly = Def.Make<IncidentDef>("RaidFriendly", d => d.workerClass = typeof(IncidentWorker_RaidFriendly));
        public static readonly IncidentDef MechCluster = Def.Make<IncidentDef>("MechCluster", d => d.workerClass = typeof(IncidentWorker_MechCluster));
    }

    public static class FactionDefOf
    {
        public static readonly FactionDef PlayerColony = Def.Make<FactionDef>("PlayerColony", d => d.isPlayer = true);
        public static readonly FactionDef OutlanderCivil = Def.Make<FactionDef>("OutlanderCivil");
        public static readonly FactionDef Pirate = Def.Make<FactionDef>("Pirate", d => d.permanentEnemy = true);
    }

    public static class WorldObjectDefOf
    {
        public static readonly WorldObjectDef Settlement = Def.Make<WorldObjectDef>("Settlement", d => d.worldObjectClass = typeof(Settlement));
        public static readonly WorldObjectDef Site = Def.Make<WorldObjectDef>("Site", d => d.worldObjectClass = typeof(Site));
        public static readonly WorldObjectDef Caravan = Def.Make<WorldObjectDef>("Caravan", d => d.worldObjectClass = typeof(Caravan));
    }
}
