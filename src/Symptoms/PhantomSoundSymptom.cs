/*
 * Plays a fake monster sound near the player, choosing a monster that fits where the player is
 * (inside or outside) from the moon's spawn lists and from enemies that are alive right now.
 * BuildCandidates fills one shared candidate list with weights, and PickCandidate makes a weighted
 * random choice from it. TryPlay then checks time-of-day plausibility, chooses a clip set, places
 * one or more points behind or beside the player on the navmesh, and hands them to PhantomAudio.
 * PickMask and PlayCloseOneShot reach the same machinery through the static instance. NoteEcho
 * remembers a real monster so its entry is boosted later. Every caller rebuilds the shared list
 * before reading it.
 */
using GameNetcodeStuff;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using static System.FormattableString;

namespace Sanity.Symptoms
{
    // Sounds

    internal sealed class PhantomSoundSymptom : Symptom
    {
        /// <summary>
        /// A live enemy within this distance gets weight 4 and can become the candidate's Nearby
        /// enemy, which Place then steers sounds away from.
        /// </summary>
        const float NearbyRadius = 25f;
        /// <summary>
        /// Place rejects any direction within this many degrees of the real nearby enemy, so the
        /// phantom comes from a different side than the real one.
        /// </summary>
        const float MisdirectionMinAngle = 90f;
        /// <summary>
        /// Number of random directions tried before a placement gives up and reports failure.
        /// </summary>
        const int PlacementAttempts = 16;
        /// <summary>
        /// Sampled ground points are raised by this much so the sound sits at about body height.
        /// </summary>
        const float SoundHeight = 0.8f;

        // Night-only monsters only make sense once it's actually night.
        const float DaytimePlausibility = 0.3f;
        /// <summary>
        /// Night-only plausibility ramps between these day fractions: 0.3 up to 0.5, 1 from 0.63.
        /// For example, 0.565 gives InverseLerp 0.5 and Lerp(0.3, 1, 0.5) = 0.65.
        /// </summary>
        const float PlausibilityRampStart = 0.5f;
        const float PlausibilityFullAt = 0.63f;

        /// <summary>
        /// Set by the constructor, with the last constructed object winning; the static entry
        /// points return false while it is null.
        /// </summary>
        static PhantomSoundSymptom instance;

        // Echo: a real monster's voice may return after a scare.
        const float EchoMinSeconds = 60f;
        /// <summary>
        /// The echo boost applies only while the time since NoteEcho lies between these bounds,
        /// inclusive.
        /// </summary>
        const float EchoMaxSeconds = 300f;
        /// <summary>
        /// Multiplies the echoed entry's weight, so a nearby live monster at 4 becomes 20.
        /// </summary>
        const float EchoWeight = 5f;
        /// <summary>
        /// NoteEcho only considers enemies strictly closer than this.
        /// </summary>
        const float EchoRadius = 30f;
        static MonsterEntry echoEntry;
        /// <summary>
        /// Echo state is static and shared by every caller; echoEntry stays null until NoteEcho
        /// finds a monster.
        /// </summary>
        static float echoTime = -9999f;
        static bool echoInside;

        /// <summary>
        /// Reused by every call; BuildCandidates clears it, so results from an earlier call do not
        /// survive the next build.
        /// </summary>
        readonly List<Candidate> candidates = new List<Candidate>();

        internal PhantomSoundSymptom() { instance = this; }

        /// <summary>
        /// Chooses a monster to imitate, without any time-of-day filter. Monsters excluded by
        /// NotAMask are removed, and those that have footsteps get triple weight. Returns false
        /// when there is no round, no candidate, or no usable clips.
        /// </summary>
        internal static bool PickMask(PlayerControllerB player, out MonsterEntry entry, out EnemyAI example, out MonsterSound voice, out AudioClip[] clips)
        {
            entry = null;
            example = null;
            voice = null;
            clips = null;
            StartOfRound round = StartOfRound.Instance;
            if (instance == null || round == null || round.currentLevel == null || RoundManager.Instance == null)
            {
                return false;
            }

            instance.BuildCandidates(player, player.isInsideFactory);
            instance.candidates.RemoveAll(candidate => NotAMask(candidate.Entry.Name));
            if (instance.candidates.Count == 0)
            {
                return false;
            }

            foreach (Candidate candidate in instance.candidates)
            {
                // Weights of 1 and 2, where only the first has footsteps, become 3 and 2.
                if (PhantomStepsSymptom.FootstepsOf(candidate.Entry) != null)
                {
                    candidate.Weight *= 3f;
                }
            }

            Candidate pick = instance.PickCandidate();
            foreach (MonsterSound sound in pick.Entry.Sounds)
            {
                AudioClip[] found = sound.Clips(pick.Example);
                if (found == null || found.Length == 0)
                {
                    continue;
                }
                // The first usable sound is kept, then replaced by the first non-rhythmic one that
                // follows. Sounds [rhythmic A, rhythmic B, single C] end on C; [single C, rhythmic
                // A] stay on C.
                if (voice == null || (voice.Rhythmic && !sound.Rhythmic))
                {
                    voice = sound;
                    clips = found;
                }
            }
            if (voice == null)
            {
                return false;
            }

            entry = pick.Entry;
            example = pick.Example;
            return true;
        }

        static bool NotAMask(string name)
        {
            // Exact, case-sensitive name matches against the catalog's display names.
            return name == "Hygrodere" || name == "Snare flea" || name == "Nutcracker";
        }

        /// <summary>
        /// Plays one attacker sound at a point between minDistance and maxDistance behind the
        /// player. Unlike TryPlay, each candidate is rolled against its plausibility before
        /// picking, and it returns false at once if PhantomAudio refuses.
        /// </summary>
        internal static bool PlayCloseOneShot(PlayerControllerB player, float minDistance, float maxDistance, out string what, out EnemyAI attacker)
        {
            what = "none";
            attacker = null;
            StartOfRound round = StartOfRound.Instance;
            if (instance == null || round == null || round.currentLevel == null || RoundManager.Instance == null
                || PhantomAudio.IsPlaying)
            {
                return false;
            }

            bool inside = player.isInsideFactory;
            instance.BuildCandidates(player, inside, MonsterSoundCatalog.Attackers);
            // Each candidate survives with probability equal to its plausibility; a plausibility
            // of 1 always survives, because Random.value never exceeds 1.
            instance.candidates.RemoveAll(candidate => Random.value > Plausibility(candidate));
            if (instance.candidates.Count == 0)
            {
                return false;
            }

            Candidate pick = instance.PickCandidate();
            MonsterSound voice = null;
            AudioClip[] clips = null;
            foreach (MonsterSound sound in pick.Entry.Sounds)
            {
                AudioClip[] found = sound.Clips(pick.Example);
                if (found == null || found.Length == 0)
                {
                    continue;
                }
                if (voice == null || (voice.Rhythmic && !sound.Rhythmic))
                {
                    voice = sound;
                    clips = found;
                }
            }
            if (voice == null || clips == null)
            {
                return false;
            }

            Vector3 origin = player.transform.position;
            Vector3 forward = PhantomPlacement.LookDirection(player);
            for (int attempt = 0; attempt < PlacementAttempts; attempt++)
            {
                Vector3 direction = PhantomPlacement.RandomBehindDirection(forward);
                float distance = Random.Range(minDistance, maxDistance);
                // Height tolerance is 2, and the point must be at least 60% of minDistance away on
                // the flat; minDistance 4 requires 2.4.
                if (!TrySample(origin, origin + (direction * distance), 2f, minDistance * 0.6f,
                        out Vector3 where))
                {
                    continue;
                }
                // Falls back to the example's creatureVoice when the sound names no source of its
                // own.
                AudioSource source = voice.Source(pick.Example) ?? pick.Example.creatureVoice;
                if (!PhantomAudio.Play(player, voice, clips, source, new[] { where }))
                {
                    // A refusal from PhantomAudio ends the call instead of trying another spot.
                    return false;
                }
                what = Invariant($"{pick.Entry.Name} {voice.Name} {distance:F1}m {PhantomPlacement.Side(player, where)}");
                attacker = pick.Example;
                return true;
            }
            return false;
        }

        internal override string Name => "Phantom sound";
        internal override string ConfigKey => "PhantomSound";
        internal override string Family => "sound";
        internal override SanityTier MinTier => SanityTier.Uneasy;
        internal override float BaseWeight => 0.6f;

        internal override float RecoverySeconds => 90f;

        /// <summary>
        /// Returns an empty string when the symptom could play, otherwise the first failing check
        /// in order. It rebuilds the shared candidate list as a side effect, and it does not roll
        /// plausibility, so TryPlay can still fail after an empty reason.
        /// </summary>
        internal override string CantPlayReason(PlayerControllerB player)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null || round.currentLevel == null || RoundManager.Instance == null) { return "no round"; }
            if (PhantomAudio.IsPlaying) { return "already playing"; }
            if (player.isSprinting) { return "busy: sprinting"; }
            if (player.isInHangarShipRoom && round.hangarDoorsClosed) { return "ship doors closed"; }

            bool inside = player.isInsideFactory;
            BuildCandidates(player, inside);
            if (candidates.Count == 0)
            {
                return inside ? "no monster: none fits inside on this moon"
                              : "no monster: none fits outside on this moon";
            }

            return "";
        }

        /// <summary>
        /// Builds candidates, picks one, rolls plausibility unless SanityDirector ignores
        /// conditions, chooses a sound, and places and plays it. Each failure sets LastFailure and
        /// returns false. A success reports to Telemetry, records LastSource and may trigger a
        /// chain.
        /// </summary>
        internal override bool TryPlay(PlayerControllerB player, SanityTier tier)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null || round.currentLevel == null || RoundManager.Instance == null)
            {
                LastFailure = "not in a round";
                return false;
            }

            bool inside = player.isInsideFactory;
            BuildCandidates(player, inside);
            if (candidates.Count == 0)
            {
                LastFailure = inside ? "no fitting inside monster on this moon"
                                     : "no fitting outside monster on this moon";
                return false;
            }

            // Picked first, so the conditions roll below is about the monster that would actually play.
            Candidate pick = PickCandidate();

            float plausibility = Plausibility(pick);
            // Random.value can return exactly 1, so the comparison is strict: with plausibility 1
            // a roll of 1 still passes, as in the candidate filter above.
            if (!SanityDirector.ConditionsIgnored && Random.value > plausibility)
            {
                LastFailure = Invariant(
                    $"{pick.Entry.Name} isn't believable at this time of day (passes {plausibility * 100f:F0}% of the time)");
                return false;
            }

            MonsterSound sound = null;
            AudioClip[] clips = null;
            // Starts at a random index and wraps around, so each sound is equally likely to be
            // tried first; with 3 sounds and start 2, the order is 2, 0, 1.
            int start = Random.Range(0, pick.Entry.Sounds.Length);
            for (int offset = 0; offset < pick.Entry.Sounds.Length; offset++)
            {
                MonsterSound candidate = pick.Entry.Sounds[(start + offset) % pick.Entry.Sounds.Length];
                AudioClip[] found = candidate.Clips(pick.Example);
                if (found == null || found.Length == 0)
                {
                    continue;
                }
                sound = candidate;
                clips = found;
                break;
            }
            if (sound == null || clips == null)
            {
                LastFailure = $"{pick.Entry.Name} has no usable sounds";
                return false;
            }

            AudioSource source = sound.Source(pick.Example);
            if (source == null) { source = pick.Example.creatureVoice; }

            // Only rhythmic sounds at the Breaking tier walk toward the player; every other case
            // plays from one spot.
            bool approaching = tier == SanityTier.Breaking && sound.Rhythmic;
            // The integer Random.Range excludes its upper bound, hence the + 1 to make MaxCount
            // reachable.
            int count = sound.Rhythmic ? Random.Range(sound.MinCount, sound.MaxCount + 1) : 1;
            Vector3[] destinations = Place(player, inside, tier, approaching, count, pick.Nearby);
            if (destinations == null)
            {
                LastFailure = "no free spot behind or beside you";
                return false;
            }

            if (!PhantomAudio.Play(player, sound, clips, source, destinations))
            {
                LastFailure = "a phantom sound is already playing";
                return false;
            }

            // When approaching, destinations[0] is the far end, so the logged distance is where
            // the walk starts.
            float distance = Vector3.Distance(player.transform.position, destinations[0]);
            string what = Invariant(
                $"{pick.Entry.Name} {sound.Name} x{count}{(approaching ? " approaching" : "")} ") +
                          Invariant($"{distance:F0}m {PhantomPlacement.Side(player, destinations[0])} ({pick.Origin})");
            Telemetry.Event("PHANTOM_SOUND", distance, what);
            LastSource = destinations[0];

            if (approaching)
            {
                Chains.Trigger(this, "approaching");
            }

            return true;
        }

        /// <summary>
        /// Refills candidates in three passes whose order matters. Spawn lists add weight 1. Live
        /// enemies on the same side then raise weights to 2 or 4 and clear NightOnly. The echo
        /// multiplier comes last, so it scales the final weight.
        /// </summary>
        void BuildCandidates(PlayerControllerB player, bool inside, MonsterEntry[] catalog = null)
        {
            candidates.Clear();

            MonsterEntry[] entries = catalog ?? MonsterSoundCatalog.All;
            SelectableLevel level = StartOfRound.Instance.currentLevel;

            if (inside)
            {
                AddSpawnable(level.Enemies, false, entries);
            }
            else
            {
                // Outside, OutsideEnemies entries are marked night-only and DaytimeEnemies entries
                // are not.
                AddSpawnable(level.OutsideEnemies, true, entries);
                AddSpawnable(level.DaytimeEnemies, false, entries);
            }

            // Something already alive beats something that merely could spawn.
            foreach (EnemyAI enemy in RoundManager.Instance.SpawnedEnemies)
            {
                // isOutside equal to inside means the enemy is on the other side of the facility
                // door from the player, so it is skipped.
                if (enemy == null || enemy.isEnemyDead || enemy.isOutside == inside)
                {
                    continue;
                }
                MonsterEntry entry = MonsterSoundCatalog.Find(entries, enemy);
                if (entry == null)
                {
                    continue;
                }
                // A live enemy adds its entry even when it is not on this moon's spawn lists, and
                // it becomes the clip example.
                Candidate candidate = GetOrAdd(entry, enemy);
                candidate.Example = enemy;
                candidate.NightOnly = false;

                float distance = Vector3.Distance(enemy.transform.position, player.transform.position);
                if (distance <= NearbyRadius)
                {
                    // Keeps the closest live enemy within range as Nearby.
                    if (candidate.Nearby == null ||
                        distance < Vector3.Distance(candidate.Nearby.transform.position, player.transform.position))
                    {
                        candidate.Nearby = enemy;
                    }
                    candidate.Weight = 4f;
                    candidate.Origin = "copying a real one nearby";
                }
                else if (candidate.Weight < 2f)
                {
                    candidate.Weight = 2f;
                    candidate.Origin = "one is alive elsewhere";
                }
            }

            // A real scare nearby means its voice gets remembered for a beat.
            if (echoEntry != null && echoInside == inside
                && Time.time - echoTime >= EchoMinSeconds && Time.time - echoTime <= EchoMaxSeconds)
            {
                foreach (Candidate candidate in candidates)
                {
                    if (ReferenceEquals(candidate.Entry, echoEntry))
                    {
                        candidate.Weight *= EchoWeight;
                        candidate.Origin = "echo of a real scare";
                    }
                }
            }
        }

        /// <summary>
        /// Records the nearest recognised live enemy within EchoRadius, with the time and the
        /// player's side; BuildCandidates later boosts that entry on the same side only.
        /// </summary>
        internal static void NoteEcho(PlayerControllerB player)
        {
            RoundManager roundManager = RoundManager.Instance;
            if (roundManager == null || roundManager.SpawnedEnemies == null) { return; }

            EnemyAI nearest = null;
            float nearestDistance = EchoRadius;
            foreach (EnemyAI enemy in roundManager.SpawnedEnemies)
            {
                if (enemy == null || enemy.isEnemyDead || MonsterSoundCatalog.Find(enemy) == null) { continue; }
                float distance = Vector3.Distance(enemy.transform.position, player.transform.position);
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearest = enemy;
                }
            }
            if (nearest == null) { return; }

            echoEntry = MonsterSoundCatalog.Find(nearest);
            echoTime = Time.time;
            echoInside = player.isInsideFactory;
            Telemetry.Event("ECHO", nearestDistance,
                "real scare near a " + echoEntry?.Name + ": its sound may come back in 1-5 min");
        }

        /// <summary>
        /// Adds each spawnable enemy whose prefab has an EnemyAI the catalog recognises. Entries
        /// with zero or negative rarity or missing data are skipped.
        /// </summary>
        void AddSpawnable(List<SpawnableEnemyWithRarity> list, bool nightList, MonsterEntry[] catalog)
        {
            if (list == null)
            {
                return;
            }
            foreach (SpawnableEnemyWithRarity entry in list)
            {
                if (entry == null || entry.rarity <= 0 || entry.enemyType == null || entry.enemyType.enemyPrefab == null)
                {
                    continue;
                }
                EnemyAI enemy = entry.enemyType.enemyPrefab.GetComponent<EnemyAI>();
                if (enemy == null)
                {
                    continue;
                }
                MonsterEntry sourceOfSound = MonsterSoundCatalog.Find(catalog, enemy);
                if (sourceOfSound == null)
                {
                    continue;
                }

                Candidate candidate = GetOrAdd(sourceOfSound, enemy);
                // A weight below 1 means the candidate was just created, since Weight starts at 0.
                // Its first listing decides NightOnly.
                if (candidate.Weight < 1f)
                {
                    candidate.Weight = 1f;
                    candidate.Origin = "could spawn here";
                    candidate.NightOnly = nightList;
                }
                else if (!nightList)
                {
                    // One decent daytime entry is enough: it isn't night-only.
                    candidate.NightOnly = false;
                }
            }
        }

        /// <summary>
        /// Matches entries by reference. The example is used only when creating, and callers that
        /// need a live one overwrite it.
        /// </summary>
        Candidate GetOrAdd(MonsterEntry entry, EnemyAI example)
        {
            foreach (Candidate candidate in candidates)
            {
                if (ReferenceEquals(candidate.Entry, entry))
                {
                    return candidate;
                }
            }
            Candidate created = new Candidate { Entry = entry, Example = example };
            candidates.Add(created);
            return created;
        }

        // 1.0 normally. Night-only monsters ramp in with the time of day instead of appearing whole.
        static float Plausibility(Candidate candidate)
        {
            if (!candidate.NightOnly)
            {
                return 1f;
            }

            float day = Mathf.InverseLerp(PlausibilityRampStart, PlausibilityFullAt, SanityMeter.DayFraction);
            return Mathf.Lerp(DaytimePlausibility, 1f, day);
        }

        /// <summary>
        /// Roulette pick proportional to weight. With weights 1, 4 and 2, the total is 7; a roll of
        /// 3.5 minus 1 leaves 2.5, and minus 4 reaches -1.5, so the second candidate is chosen. The
        /// list must not be empty.
        /// </summary>
        Candidate PickCandidate()
        {
            float total = 0f;
            foreach (Candidate candidate in candidates)
            {
                total += candidate.Weight;
            }
            float roll = Random.value * total;
            foreach (Candidate candidate in candidates)
            {
                roll -= candidate.Weight;
                if (roll <= 0f)
                {
                    return candidate;
                }
            }
            // Reached only when float rounding leaves the roll slightly above zero after the last
            // subtraction.
            return candidates[candidates.Count - 1];
        }

        /// <summary>
        /// Returns count points, or null after PlacementAttempts failed directions. Height
        /// tolerance is 2 inside and 4 outside at Breaking, otherwise 3.5 and 8.
        /// </summary>
        static Vector3[] Place(PlayerControllerB player, bool inside, SanityTier tier, bool approaching, int count, EnemyAI nearby)
        {
            Vector3 origin = player.transform.position;
            Vector3 forward = PhantomPlacement.LookDirection(player);
            Vector3 towardNearby = nearby != null ? PhantomPlacement.Flat(nearby.transform.position - origin) : Vector3.zero;
            float height = tier == SanityTier.Breaking ? (inside ? 2f : 4f) : (inside ? 3.5f : 8f);

            GetDistances(tier, out float minDistance, out float maxDistance);

            for (int attempt = 0; attempt < PlacementAttempts; attempt++)
            {
                Vector3 direction = PhantomPlacement.RandomBehindDirection(forward);
                if (towardNearby != Vector3.zero && Vector3.Angle(direction, towardNearby) < MisdirectionMinAngle)
                {
                    continue;
                }

                if (!approaching)
                {
                    float distance = Random.Range(minDistance, maxDistance);
                    // The sampled spot must be at least 70% of the tier's minimum distance away on
                    // the flat.
                    if (TrySample(origin, origin + (direction * distance), height, minDistance * 0.7f,
                            out Vector3 spot))
                    {
                        // Every repeat of a non-approaching sound shares the same single spot.
                        Vector3[] all = new Vector3[count];
                        for (int i = 0; i < count; i++)
                        {
                            all[i] = spot;
                        }
                        return all;
                    }
                    continue;
                }

                // Approaching needs both a far point at 8 to 10 units and a near point at 3 to 4.5
                // units along the same direction.
                if (!TrySample(origin, origin + (direction * Random.Range(8f, 10f)), height, 6f, out Vector3 far)
                    || !TrySample(origin, origin + (direction * Random.Range(3f, 4.5f)), height, 2.5f,
                           out Vector3 near))
                {
                    continue;
                }

                Vector3[] destinations = new Vector3[count];
                Vector3 previous = far;
                for (int i = 0; i < count; i++)
                {
                    // Evenly spaced from far to near. With count 4, steps are 0, 1/3, 2/3 and 1;
                    // with count 1, the only point is the near one.
                    float step = count > 1 ? (float)i / (count - 1) : 1f;
                    Vector3 point = Vector3.Lerp(far, near, step);
                    // When the navmesh has no point within 1.5, the previous destination is
                    // repeated, starting from far.
                    previous = NavMesh.SamplePosition(point, out NavMeshHit hit, 1.5f, NavMesh.AllAreas)
                        ? hit.position + (Vector3.up * SoundHeight) : previous;
                    destinations[i] = previous;
                }
                return destinations;
            }

            return null;
        }

        /// <summary>
        /// Distance band per tier; any tier other than Breaking and Disturbed uses 10 to 16.
        /// </summary>
        static void GetDistances(SanityTier tier, out float min, out float max)
        {
            if (tier == SanityTier.Breaking)
            {
                min = 3.5f; max = 7f;
            }
            else if (tier == SanityTier.Disturbed)
            {
                min = 6f; max = 11f;
            }
            else
            {
                min = 10f; max = 16f;
            }
        }

        /// <summary>
        /// Wraps PhantomPlacement.TrySample and lifts a found point by SoundHeight; on failure the
        /// result is Vector3.zero and must not be used.
        /// </summary>
        static bool TrySample(Vector3 origin, Vector3 point, float heightTolerance, float minFlatDistance,
            out Vector3 result)
        {
            bool found = PhantomPlacement.TrySample(origin, point, heightTolerance, minFlatDistance, out Vector3 on);
            result = found ? on + (Vector3.up * SoundHeight) : Vector3.zero;
            return found;
        }

        /// <summary>
        /// Weight starts at 0 until a build pass sets it, and Origin is the human-readable reason
        /// included in telemetry.
        /// </summary>
        sealed class Candidate
        {
            internal MonsterEntry Entry;
            internal EnemyAI Example;
            internal EnemyAI Nearby;
            internal float Weight;
            internal bool NightOnly;
            internal string Origin = "";
        }
    }
}
