/*
 * Exercises the mod-facing game helpers against live game objects. Words go into Localization,
 * skills get a type number, status effects and pieces are added, and routed messages travel
 * through ZRoutedRpc. Several tests call Fresh.Wake so a game singleton wakes again, then assert
 * inside its callback; this checks that the helpers' registrations reach a new instance. Every
 * test in the game collection shares one world, so each test undoes what it changed in shared
 * state: the skill object, the status effect list, known recipes and the unlock queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FenriRo.Common;
using FenriRo.Core;
using FenriRo.Tests.Game;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace FenriRo.Tests.Integration
{
    /// <summary>Jobs 26, 37-40: words, skills, status effects, piece learning and routed messages in the game.</summary>
    [Collection("game")]
    public sealed class GameApiTests
    {
        private readonly TheGame _game = TheGame.Instance;

        [Fact]
        public void A_mod_word_reaches_the_games_localisation()
        {
            Localization loc = Localization.instance;
            // Before registration the game returns the key in brackets; the next assert shows the
            // new word still comes through after that miss.
            Assert.Equal("[integ_word]", loc.Localize("$integ_word"));
            Loc.Register(new Dictionary<string, string> { { "integ_word", "Integration word" }, { "integ_greet", "Hello {0}" } });
            // Pushed at once, past the game's cached miss.
            Assert.Equal("Integration word", loc.Localize("$integ_word"));
            // Loc.T fills the {0} placeholder with its argument.
            Assert.Equal("Hello Viking", Loc.T("integ_greet", "Viking"));
        }

        [Fact]
        public void A_mod_skill_is_valid_described_and_named()
        {
            // A negative number takes the "$skill_-N" path the game cannot localise on its own.
            string id = Enumerable.Range(0, 20).Select(i => "IntegTests.Fishing" + i).First(s => KySkillRules.TypeNumber(s) < 0);
            Skills.SkillType type = KySkills.Add(id, "Fishing", "Catches fish", null, 0.5f);
            int n = (int)type;
            Skills skills = new GameObject("IntegSkills").AddComponent<Skills>();
            try
            {
                Assert.True(skills.IsSkillValid(type));
                // The next number up was never added, so only the added type passes IsSkillValid.
                Assert.False(skills.IsSkillValid((Skills.SkillType)(n + 1)));
                Skills.SkillDef def = skills.GetSkillDef(type);
                Assert.Equal(("Catches fish", 0.5f), (def.m_description, def.m_increseStep));
                // Name and description come back through the "$skill_N" and "$skill_N_description"
                // keys built from the type number.
                Assert.Equal("Fishing", Localization.instance.Localize("$skill_" + n));
                Assert.Equal("Catches fish", Localization.instance.Localize("$skill_" + n + "_description"));
            }
            finally
            {
                // The Skills component sits on a scene object made only for this test, so it is
                // destroyed at once.
                Object.DestroyImmediate(skills.gameObject);
            }
        }

        [Fact]
        public void A_mod_status_effect_is_in_the_ObjectDB_now_and_after_it_wakes_and_its_name_is_its_own()
        {
            StatusEffect effect = ScriptableObject.CreateInstance<StatusEffect>();
            StatusEffect twin = ScriptableObject.CreateInstance<StatusEffect>();
            // Two effects share one name: the second Add must be refused as a duplicate and stay
            // out of the list.
            effect.name = twin.name = "SE_IntegRested";
            try
            {
                Assert.True(KyStatusEffects.Add(effect));
                Assert.Contains(effect, ObjectDB.instance.m_StatusEffects);
                // A freshly woken ObjectDB must hold the effect too, not only the instance it was
                // added to.
                Fresh.Wake<ObjectDB>(Fresh.VanillaItems, db => Assert.Contains(effect, db.m_StatusEffects));
                Assert.False(KyStatusEffects.Add(twin));
                Assert.DoesNotContain(twin, ObjectDB.instance.m_StatusEffects);
            }
            finally
            {
                // The twin never entered the list, so only the first effect is removed.
                ObjectDB.instance.m_StatusEffects.Remove(effect);
            }
        }

        [Fact]
        public void Learning_a_piece_makes_the_player_know_it_once()
        {
            Player player = Player.m_localPlayer;
            Piece wall = KyPrefabs.Get("ExampleWall").GetComponent<Piece>();
            Queue<MessageHud.UnlockMsg> queue = MessageHud.instance.m_unlockMsgQueue;
            // The queue length is kept so the unlock message this test adds can be counted and
            // later dropped.
            int before = queue.Count;
            try
            {
                Assert.False(PieceLearning.KnowsPiece(player, wall));
                Assert.True(PieceLearning.Learn(player, "ExampleWall"));
                Assert.True(PieceLearning.KnowsPiece(player, wall));
                // The newest unlock message carries the piece's name token as its description.
                Assert.Equal(("$msg_newpiece", "$example_wall"), (queue.Last().m_topic, queue.Last().m_description));
                // Known already: no second unlock message.
                Assert.False(PieceLearning.Learn(player, "ExampleWall"));
                Assert.Equal(before + 1, queue.Count);
                Assert.False(PieceLearning.Learn(player, "NoSuchPiece"));
            }
            finally
            {
                // Forgetting the piece takes both steps: removing its name from the known recipes
                // and rebuilding the available pieces list.
                player.m_knownRecipes.Remove(wall.m_name);
                player.UpdateAvailablePiecesList();
                // A Queue cannot remove single items, so the first "before" messages are kept and
                // the queue is rebuilt from them, dropping what this test added.
                List<MessageHud.UnlockMsg> kept = queue.Take(before).ToList();
                queue.Clear();
                kept.ForEach(queue.Enqueue);
            }
        }

        [Fact]
        public void A_routed_message_reaches_its_handler()
        {
            List<string> got = new List<string>();
            Assert.True(KyRpc.Register("IntegTests.Ping", (sender, package) => got.Add(package.ReadString())));
            Assert.True(KyRpc.ToServer("IntegTests.Ping", Fresh.Package("to the server")));
            Assert.True(KyRpc.ToEverybody("IntegTests.Ping", Fresh.Package("to everybody")));
            // Both sends reach this process's handler, in the order they were sent.
            Assert.Equal(new[] { "to the server", "to everybody" }, got);
        }

        [Fact]
        public void A_throwing_handler_is_logged_and_its_message_dropped()
        {
            KyRpc.Register("IntegTests.Boom", (sender, package) => throw new InvalidOperationException("bad data"));
            string log = _game.LogOf(() => Assert.True(KyRpc.ToServer("IntegTests.Boom", Fresh.Package("x"))));
            Fresh.WriteDumps();
            // The error names the sender by the local ZRoutedRpc id, plus the exception type and
            // message.
            Assert.True(Fresh.Logged(log, "Error", "KyRpc: handler of 'IntegTests.Boom' from " + ZRoutedRpc.instance.m_id
                + " failed (System.InvalidOperationException: bad data) - the message is dropped"));
        }

        [Fact]
        public void Messages_are_registered_again_in_a_new_session()
        {
            int got = 0;
            KyRpc.Register("IntegTests.Again", (sender, package) => got++);
            ZRoutedRpc old = ZRoutedRpc.instance;
            // Waking a new ZNet brings a new ZRoutedRpc; the handler registered earlier must still
            // receive the message, so exactly one call is counted.
            Fresh.Wake<ZNet>(null, net =>
            {
                Assert.NotSame(old, ZRoutedRpc.instance);
                KyRpc.ToServer("IntegTests.Again", Fresh.Package("x"));
            });
            Assert.Equal(1, got);
        }
    }
}
