/*
 * A world-map site belonging to a rival colony. Its tick watches the loaded map and, once no
 * standing pawn of its faction remains while a player colonist is present, marks it destroyed,
 * weakens the parent colony and sends a letter. The destroyed flag, which a faction split can also
 * set, controls the inspect text and whether the world object is removed together with the map.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using RimWorld;
using RimWorld.Planet;
using Verse;
using System.Text;

namespace AIColonyRival
{
    public class RivalOutpost : MapParent
    {
        public RivalColony parentColony;
        public float resourceContribution = 0.3f;
        public bool destroyed = false;

        /// <summary>
        /// Falls back to a generic phrase when no parent colony is linked.
        /// </summary>
        public string ParentColonyName =>
            parentColony?.ColonyName ?? "the rival colony";

        public override string Label
        {
            get
            {
                return $"Rival Outpost ({ParentColonyName})";
            }
        }

        public override string GetInspectString()
        {
            var sb = new StringBuilder();
            sb.AppendLine(base.GetInspectString());
            if (!destroyed)
            {
                sb.AppendLine($"Parent colony: {ParentColonyName}");
                // Shown as a percentage: the default 0.3 reads +30%.
                sb.AppendLine($"Resource contribution: +{resourceContribution * 100:F0}% to parent per tick");
            }
            else
            {
                sb.AppendLine("This outpost has been destroyed.");
            }
            return sb.ToString().TrimEnd();
        }

        public override IEnumerable<Gizmo> GetCaravanGizmos(Caravan caravan)
        {
            foreach (Gizmo gizmo in base.GetCaravanGizmos(caravan))
            {
                yield return gizmo;
            }

            if (destroyed) yield break;

            // Entering the outpost's map is what lets Tick see the colonists and its defeat start.
            yield return new Command_Action
            {
                defaultLabel = "Attack rival outpost",
                icon = TexCommand.Attack,
                action = delegate
                {
                    Map map = GetOrGenerateMapUtility.GetOrGenerateMap(Tile, def);
                    if (map == null)
                    {
                        Messages.Message("Could not generate the rival outpost map.", MessageTypeDefOf.RejectInput, historical: false);
                        return;
                    }
                    CaravanEnterMapUtility.Enter(caravan, map, CaravanEnterMode.Edge);
                }
            };
        }

        public override bool ShouldRemoveMapNow(out bool alsoRemoveWorldObject)
        {
            alsoRemoveWorldObject = false;
            if (HasMap && !Map.mapPawns.AnyPawnBlockingMapRemoval)
            {
                // The map is released once no pawn blocks removal; the site itself stays on the
                // world unless destroyed.
                alsoRemoveWorldObject = destroyed;
                return true;
            }
            return false;
        }

        protected override void Tick()
        {
            base.Tick();

            // OnDefeated sets destroyed, so this check and its penalty run once per outpost.
            if (HasMap && !destroyed)
            {
                bool hasRivalPawns = false;
                foreach (var pawn in Map.mapPawns.AllPawnsSpawned)
                {
                    // Only standing pawns of the outpost's own faction count; downed or dead ones
                    // do not keep it alive.
                    if (pawn.Faction == Faction && !pawn.Dead && !pawn.Downed)
                    {
                        hasRivalPawns = true;
                        break;
                    }
                }

                if (!hasRivalPawns && Map.mapPawns.AnyColonistSpawned)
                {
                    OnDefeated();
                }
            }
        }

        private void OnDefeated()
        {
            destroyed = true;

            if (parentColony != null && !parentColony.Data.destroyed)
            {
                // Example: wealth 1000 drops to 0 after clamping, and a growth multiplier of 0.75
                // falls to the floor of 0.7.
                parentColony.Data.wealth -= 1500f;
                if (parentColony.Data.wealth < 0f) parentColony.Data.wealth = 0f;
                parentColony.Data.growthMultiplier = Math.Max(0.7f, parentColony.Data.growthMultiplier - 0.1f);
                parentColony.Data.AddMemory("PlayerDestroyedOutpost", 1);
            }

            Find.LetterStack.ReceiveLetter(
                "Rival Outpost Destroyed",
                $"\"{ParentColonyName}\"'s outpost has been destroyed. Their supply lines are disrupted.",
                LetterDefOf.PositiveEvent,
                new GlobalTargetInfo(Tile)
            );
        }

        public override void ExposeData()
        {
            base.ExposeData();
            // parentColony is saved as a reference, so on load it resolves to the same colony
            // object.
            Scribe_References.Look(ref parentColony, "parentColony");
            Scribe_Values.Look(ref resourceContribution, "resourceContribution", 0.3f);
            Scribe_Values.Look(ref destroyed, "destroyed", false);
        }
    }
}
