/*
 * Maps enemy AIs to the sounds the sound symptoms may borrow from them. Each MonsterEntry pairs a
 * type test (Is) with one or more MonsterSound pools. Their Clips and optional Source delegates
 * read clip and audio-source fields off the live enemy instance each time they are called. There
 * are two catalogs: All holds ambient sounds and Attackers holds attack sounds, and Find looks an
 * AI up in either one. A monster can be in one, both or neither. The thumper is only in Attackers,
 * so Find(ai) gives null for a CrawlerAI while Find(Attackers, ai) gives its roar.
 */
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace Sanity.Symptoms
{
    // The enemy-AI sound bank the sound symptoms reach through: which enemy it is and
    // which of its own clips (and, where it has one, which of its own sources) to play.
    internal static class MonsterSoundCatalog
    {
        /// The entry for a monster, from the full catalog. null when the monster is
        /// not one the pools below can play.
        internal static MonsterEntry Find(EnemyAI ai)
        {
            // Searches All only; attack sounds need the two-argument overload with Attackers
            // passed in.
            return Find(All, ai);
        }

        /// <summary>
        /// A linear search of any catalog that returns the first entry whose Is test accepts the
        /// AI. If two entries would match the same type, array order decides which one wins. An
        /// empty catalog gives null.
        /// </summary>
        internal static MonsterEntry Find(MonsterEntry[] catalog, EnemyAI ai)
        {
            // The array is iterated directly, so the catalog argument must not be null; both
            // catalogs here are static readonly arrays built when the type initialises.
            foreach (MonsterEntry c in catalog)
            {
                // Every Is in both catalogs is an 'is' type test, which is false for a null AI. A
                // null AI therefore falls through to the null return rather than throwing here.
                if (c.Is(ai)) return c;
            }
            // Null means there is nothing to play for this monster, and callers have to check for
            // it before using the entry.
            return null;
        }

        // A single clip as a one-clip pool, or null when there is no clip.
        private static AudioClip[] One(AudioClip clip)
        {
            // Lets fields that hold a single AudioClip fill the same array-shaped Clips slot as
            // fields that hold several, e.g. BlobAI.jiggleSFX becomes a one-clip pool. The null
            // check turns a missing clip, or the null from the ?. chain when the AI is another
            // type, into a null pool rather than a one-element array holding null.
            return clip != null ? new[] { clip } : null;
        }

        // The sound banks, from the enemy AIs' own clip fields.
        internal static readonly MonsterEntry[] All =
        {
            new MonsterEntry { Name = "Hoarding bug",
                Is     = (ai) => ai is HoarderBugAI,
                Sounds = new[] {
                    new MonsterSound { Name = "chitter", Clips = ai => (ai as HoarderBugAI)?.chitterSFX, MinCount = 1, MaxCount = 3, MinGap = 1.5f, MaxGap = 3f }
                } },
            new MonsterEntry { Name = "Bunker spider",
                Is     = (ai) => ai is SandSpiderAI,
                Sounds = new[] {
                    new MonsterSound { Name = "footsteps", Clips = ai => (ai as SandSpiderAI)?.footstepSFX, Source = ai => (ai as SandSpiderAI)?.footstepAudio, MinCount = 6, MaxCount = 12, MinGap = 0.12f, MaxGap = 0.3f, MinPitch = 0.6f, MaxPitch = 1.2f, MinVolume = 0.1f, MaxVolume = 1f }
                } },
            new MonsterEntry { Name = "Coilhead",
                Is     = (ai) => ai is SpringManAI,
                Sounds = new[] { new MonsterSound { Name = "spring", Clips = ai => (ai as SpringManAI)?.springNoises, MinPitch = 1f, MaxPitch = 1f } } },
            new MonsterEntry { Name = "Nutcracker",
                Is     = (ai) => ai is NutcrackerEnemyAI,
                Sounds = new[] { new MonsterSound { Name = "torso turn", Clips = ai => (ai as NutcrackerEnemyAI)?.torsoFinishTurningClips, Source = ai => (ai as NutcrackerEnemyAI)?.torsoTurnAudio } } },
            new MonsterEntry { Name = "Butler",
                Is     = (ai) => ai is ButlerEnemyAI,
                Sounds = new[] {
                    new MonsterSound { Name = "footsteps", Clips = ai => (ai as ButlerEnemyAI)?.footsteps, Source = ai => ai.creatureSFX, MinCount = 5, MaxCount = 10, MinGap = 0.4f, MaxGap = 0.55f, MinVolume = 1f, MaxVolume = 1f, MinPitch = 1f, MaxPitch = 1f },
                    new MonsterSound { Name = "broom sweep", Clips = ai => (ai as ButlerEnemyAI)?.broomSweepSFX, Source = ai => ai.creatureSFX, MinVolume = 1f, MaxVolume = 1f, MinPitch = 1f, MaxPitch = 1f }
                } },
            new MonsterEntry { Name = "Snare flea",
                Is     = (ai) => ai is CentipedeAI,
                Sounds = new[] { new MonsterSound { Name = "shriek", Clips = ai => (ai as CentipedeAI)?.shriekClips, MinPitch = 1f, MaxPitch = 1f } } },
            new MonsterEntry { Name = "Hygrodere",
                Is     = (ai) => ai is BlobAI,
                Sounds = new[] { new MonsterSound { Name = "jiggle", Clips = ai => One((ai as BlobAI)?.jiggleSFX), Source = ai => ai.creatureSFX } } },
            new MonsterEntry { Name = "Barber",
                Is     = (ai) => ai is ClaySurgeonAI,
                Sounds = new[] {
                    new MonsterSound { Name = "snare drum", Clips = ai => One((ai as ClaySurgeonAI)?.snareDrum), Source = ai => (ai as ClaySurgeonAI)?.musicAudio, MinCount = 3, MaxCount = 5, MinGap = 0.9f, MaxGap = 1.3f, MinVolume = 1f, MaxVolume = 1f, MinPitch = 1f, MaxPitch = 1f },
                    new MonsterSound { Name = "scissors", Clips = ai => One((ai as ClaySurgeonAI)?.snipScissors), Source = ai => ai.creatureSFX, MinVolume = 1f, MaxVolume = 1f, MinPitch = 1f, MaxPitch = 1f }
                } },
            new MonsterEntry { Name = "Maneater",
                Is     = (ai) => ai is CaveDwellerAI,
                Sounds = new[] {
                    new MonsterSound { Name = "cry", Clips = ai => (ai as CaveDwellerAI)?.fakeCrySFX, MinVolume = 1f, MaxVolume = 1f, MinPitch = 1f, MaxPitch = 1f },
                    new MonsterSound { Name = "growl", Clips = ai => One((ai as CaveDwellerAI)?.growlSFX), MinVolume = 1f, MaxVolume = 1f, MinPitch = 1f, MaxPitch = 1f }
                } },
            new MonsterEntry { Name = "Eyeless dog",
                Is     = (ai) => ai is MouthDogAI,
                Sounds = new[] {
                    new MonsterSound { Name = "breathing", Clips = ai => One((ai as MouthDogAI)?.breathingSFX), MinCount = 2, MaxCount = 3, MinGap = 0.1f, MaxGap = 0.4f, GapAfterClip = true, MinVolume = 1f, MaxVolume = 1f, MinPitch = 1f, MaxPitch = 1f }
                } },
            new MonsterEntry { Name = "Baboon hawk",
                Is     = (ai) => ai is BaboonBirdAI,
                Sounds = new[] { new MonsterSound { Name = "caw", Clips = ai => (ai as BaboonBirdAI)?.cawLaughSFX } } },
            // the kidnapper fox's two sounds, each through the fox's own source for it
            new MonsterEntry { Name = "Kidnapper fox",
                Is     = (ai) => ai is BushWolfEnemy,
                Sounds = new[]
                {
                    new MonsterSound { Name = "call",
                        Clips = ai => (ai as BushWolfEnemy)?.callsFar,
                        Source = ai => (ai as BushWolfEnemy)?.callFar,
                        MinVolume = 1f, MaxVolume = 1f, MinPitch = 1f, MaxPitch = 1f },
                    new MonsterSound { Name = "growl",
                        Clips = ai => (ai as BushWolfEnemy)?.growlSFX,
                        Source = ai => (ai as BushWolfEnemy)?.growlAudio,
                        MinVolume = 1f, MaxVolume = 1f, MinPitch = 1f, MaxPitch = 1f }
                }
            },
            new MonsterEntry { Name = "Giant sapsucker",
                Is     = (ai) => ai is GiantKiwiAI,
                Sounds = new[] {
                    new MonsterSound { Name = "squawk", Clips = ai => One((ai as GiantKiwiAI)?.squawkSFX), Source = ai => (ai as GiantKiwiAI)?.peckAudio, MinVolume = 1f, MaxVolume = 1f, MinPitch = 1f, MaxPitch = 1f },
                    new MonsterSound { Name = "footsteps", Clips = ai => (ai as GiantKiwiAI)?.footstepSFX, Source = ai => ai.creatureSFX, MinCount = 4, MaxCount = 8, MinGap = 0.45f, MaxGap = 0.6f, MinVolume = 1f, MaxVolume = 1f, MinPitch = 1f, MaxPitch = 1f }
                } },
            new MonsterEntry { Name = "Puma",
                Is     = (ai) => ai is PumaAI,
                Sounds = new[] {
                    new MonsterSound { Name = "growl", Clips = ai => (ai as PumaAI)?.pumaGrowlSFX },
                    new MonsterSound { Name = "footsteps", Clips = ai => (ai as PumaAI)?.pumaFootstepSFX, Source = ai => (ai as PumaAI)?.footstepSource, MinCount = 4, MaxCount = 8, MinGap = 0.3f, MaxGap = 0.4f, MinVolume = 0.2f, MaxVolume = 1f }
                } },
        };

        // The sounds these monsters make when they go for a player.
        internal static readonly MonsterEntry[] Attackers =
        {
            new MonsterEntry {
                // Most Attackers entries repeat a name and type test from All but read different
                // clip fields. The snare flea is the exception: its attack shriek reads the same
                // shriekClips as its ambient shriek and differs only by fixing volume at 1.
                // Entries here with no pitch range, like this one, leave MinPitch and MaxPitch
                // unset.
                Name = "Hoarding bug",
                Is     = (ai) => ai is HoarderBugAI,
                Sounds = new[] { new MonsterSound { Name = "angry screech", Clips = ai => (ai as HoarderBugAI)?.angryScreechSFX, MinVolume = 1f, MaxVolume = 1f }
                },
            },
            new MonsterEntry {
                Name = "Thumper",
                Is     = (ai) => ai is CrawlerAI,
                Sounds = new[] {
                    new MonsterSound { Name = "roar", Clips = ai => (ai as CrawlerAI)?.longRoarSFX, MinVolume = 1f, MaxVolume = 1f, MinPitch = 1f, MaxPitch = 1f }
                },
            },
            new MonsterEntry {
                Name = "Snare flea",
                Is     = (ai) => ai is CentipedeAI,
                Sounds = new[] {
                    new MonsterSound { Name = "attack shriek", Clips = ai => (ai as CentipedeAI)?.shriekClips, MinVolume = 1f, MaxVolume = 1f, MinPitch = 1f, MaxPitch = 1f }
                },
            },
            new MonsterEntry {
                Name = "Baboon hawk",
                Is     = (ai) => ai is BaboonBirdAI,
                Sounds = new[] {
                    new MonsterSound { Name = "scream", Clips = ai => (ai as BaboonBirdAI)?.cawScreamSFX, MinVolume = 1f, MaxVolume = 1f }
                },
            },
            new MonsterEntry {
                Name = "Giant sapsucker",
                Is     = (ai) => ai is GiantKiwiAI,
                Sounds = new[] {
                    new MonsterSound { Name = "scream", Clips = ai => (ai as GiantKiwiAI)?.screamSFX, MinVolume = 1f, MaxVolume = 1f }
                },
            },
            new MonsterEntry {
                Name = "Puma",
                Is     = (ai) => ai is PumaAI,
                Sounds = new[] {
                    new MonsterSound { Name = "attack scream", Clips = ai => One((ai as PumaAI)?.attackScream), Source = ai => (ai as PumaAI)?.attackSFX, MinVolume = 1f, MaxVolume = 1f, MinPitch = 0.94f, MaxPitch = 1.1f }
                },
            },
        };
    }
}
