/*
 * Modal window for picking a spy mission type and a colonist to send against one rival colony. The
 * constructor builds the list of eligible colonists once. DoWindowContents is called every frame
 * to draw radio buttons for mission types and colonists. Confirm writes a new SpyMission into the
 * rival's data and posts a letter. Resolving the mission is left to whatever later reads
 * activeMission.
 */
using RimWorld;
using RimWorld.Planet;
using System.Linq;
using UnityEngine;
using Verse;

namespace AIColonyRival
{
    public class Dialog_SpyMission : Window
    {
        private readonly RivalColony rival;
        /// <summary>
        /// Starts at the enum's zero value. The draw loop only shows it as selected while
        /// CanUseMission allows it.
        /// </summary>
        private SpyMissionType selectedMission;
        private Pawn selectedSpy = null;

        /// <summary>
        /// Filled once when the window opens. A colonist who becomes downed or dies while it is
        /// open stays listed.
        /// </summary>
        private readonly System.Collections.Generic.List<Pawn> eligibleSpies;

        public override Vector2 InitialSize => new Vector2(420f, 380f);

        public Dialog_SpyMission(RivalColony rival)
        {
            this.rival = rival;
            forcePause = true;
            doCloseX = true;
            absorbInputAroundWindow = true;
            closeOnClickedOutside = false;

            // Collect eligible colonists on player's home map
            var homeMap = Find.AnyPlayerHomeMap;
            // Keeps free colonists on any player home map who are not downed or dead, whose Social
            // skill exists and is not totally disabled, and whose Social level is 5 or more. With
            // no home map the list is empty.
            eligibleSpies = homeMap?.mapPawns.FreeColonists
                .Where(p => !p.Downed && !p.Dead && p.skills?.GetSkill(SkillDefOf.Social)?.TotallyDisabled == false
                            && (p.skills?.GetSkill(SkillDefOf.Social)?.Level ?? 0) >= 5)
                .ToList() ?? new System.Collections.Generic.List<Pawn>();

            // Preselects the first eligible colonist, so Confirm works without a click when anyone
            // qualifies.
            if (eligibleSpies.Count > 0)
                selectedSpy = eligibleSpies[0];
        }

        public override void DoWindowContents(Rect inRect)
        {
            float y = inRect.y + 4f;

            // Title
            Text.Font = GameFont.Medium;
            Widgets.Label(new Rect(inRect.x, y, inRect.width, 32f), "Send Spy to \"" + rival.ColonyName + "\"");
            Text.Font = GameFont.Small;
            y += 36f;

            // Mission type selection
            Widgets.Label(new Rect(inRect.x, y, inRect.width, 20f), "Select mission:");
            y += 22f;

            // Draws one 28-pixel row per SpyMissionType value, in declaration order. Unusable
            // missions are greyed, and clicking one leaves the selection unchanged.
            foreach (SpyMissionType mtype in System.Enum.GetValues(typeof(SpyMissionType)))
            {
                bool canUse = CanUseMission(mtype);
                if (!canUse) GUI.color = Color.grey;

                if (Widgets.RadioButtonLabeled(
                    new Rect(inRect.x, y, inRect.width - 8f, 26f),
                    GetMissionLabel(mtype),
                    selectedMission == mtype && canUse))
                {
                    if (canUse) selectedMission = mtype;
                }

                // Resets the tint on every row, so a greyed option does not tint the rows after
                // it.
                GUI.color = Color.white;
                y += 28f;
            }

            y += 6f;
            Widgets.Label(new Rect(inRect.x, y, inRect.width, 20f), "Select colonist (Social \u2265 5):");
            y += 22f;

            if (eligibleSpies.Count == 0)
            {
                GUI.color = Color.grey;
                Widgets.Label(new Rect(inRect.x, y, inRect.width, 20f), "No eligible colonists available.");
                GUI.color = Color.white;
                y += 22f;
            }
            else
            {
                foreach (Pawn p in eligibleSpies)
                {
                    // Safe to dereference here because the constructor's filter already required a
                    // non-null Social skill.
                    int socialLevel = p.skills.GetSkill(SkillDefOf.Social).Level;
                    string label = $"{p.LabelShort}  (Social {socialLevel})";
                    if (Widgets.RadioButtonLabeled(
                        new Rect(inRect.x, y, inRect.width - 8f, 24f),
                        label,
                        selectedSpy == p))
                    {
                        selectedSpy = p;
                    }
                    y += 26f;
                }
            }

            // Confirm button
            bool canConfirm = selectedSpy != null;
            // Anchored to the window bottom, independent of how far y has advanced through the
            // lists above.
            Rect confirmRect = new Rect(inRect.x, inRect.yMax - 36f, 130f, 30f);
            if (!canConfirm) GUI.color = Color.grey;
            // The click is still detected when no spy is chosen; the && canConfirm check only
            // stops it from acting.
            if (Widgets.ButtonText(confirmRect, "Confirm") && canConfirm)
            {
                LaunchMission();
                Close();
            }
            GUI.color = Color.white;
        }

        private bool CanUseMission(SpyMissionType mtype)
        {
            // StealTech needs a rival past the neolithic tier. Every other mission is always
            // allowed.
            if (mtype == SpyMissionType.StealTech)
                return rival.Data.techTier > RivalTechTier.Neolithic;
            return true;
        }

        private string GetMissionLabel(SpyMissionType mtype)
        {
            switch (mtype)
            {
                case SpyMissionType.SabotageResources:
                    return "Sabotage Resources — Zero their food and gut their materials";
                case SpyMissionType.StealTech:
                    return "Steal Tech — +300 research progress to current project";
                case SpyMissionType.AssassinateLeader:
                    return "Assassinate Leader — Trigger succession, -20% military";
                case SpyMissionType.PlantDisinformation:
                    return "Plant Disinformation — Worsen relations with a hostile faction";
                default:
                    return mtype.ToString();
            }
        }

        private void LaunchMission()
        {
            // Overwrites any mission already stored on the rival. The spy is recorded by
            // thingIDNumber together with the current game tick as the start time.
            rival.Data.activeMission = new SpyMission(
                selectedMission,
                selectedSpy.thingIDNumber,
                Find.TickManager.TicksGame);

            Find.LetterStack.ReceiveLetter(
                "Spy Dispatched",
                $"{selectedSpy.LabelShort} has been dispatched as a spy to \"{rival.ColonyName}\". Results expected in 2 days.",
                LetterDefOf.NeutralEvent,
                new GlobalTargetInfo(rival.Tile));
        }
    }
}
