/*
 * Works through the characters queued in checkCreaturesAfterSpawn, one MoveNext at a time. Bosses
 * get the boss level patch. An ordinary creature with a yaml spawn amount for its world level and
 * stars is removed, kept alone or joined by copies, and each copy is yielded as Current. The state
 * field keeps the place between calls: 0 starts, -3 is inside the creature loop, 1 follows a
 * yielded copy, and -1 ends the walk.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace CreatureLevelControl;

// From another version: nothing starts this iterator and its other half is missing, so the build
// leaves this file out (see README.md).
public partial class CreatureLevelControl : BaseUnityPlugin
{
		private sealed partial class CreatureLevelIterator : IEnumerable<Character>, IEnumerable, 
          IEnumerator<Character>, IDisposable, IEnumerator
        {
            /// <summary>
            /// Both resuming cases drop into the creature loop below, while any other state returns
            /// false.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                var handled = false;
                try
                {
                    switch (state)
                    {
                        case 0:
                            state = -1;
                            // Where(c => c) uses Unity's object truth test, so characters
                            // destroyed after they were queued are skipped.
                            creatureEnumerator = checkCreaturesAfterSpawn.Where(c => c).GetEnumerator();
                            state = -3;
                            break;
                        // After a copy was yielded, the next copy index is tried; once a
                        // creature's copies are all out, the loop goes on to the next queued
                        // creature.
                        case 1:
                            state = -3;
                            spawnedObject = null;
                            sourceMonsterAI = null;
                            spawnedMonsterAI = null;
                            spawnedCharacter = null;
                            spawnIndex++;
                            if (SpawnNextCopy())
                            {
                                handled = true;
                                return true;
                            }
                            spawnPrefab = null;
                            creature = null;
                            break;
                        default:
                            handled = true;
                            return false;
                    }

                    while (creatureEnumerator.MoveNext())
                    {
                        creature = creatureEnumerator.Current;
                        // A boss only gets the boss patch and is never copied or removed.
                        if (creature.IsBoss())
                        {
                            PatchBossLevel.PatchSpawnedBoss_Impl(creature);
                            continue;
                        }

                        float? configFactorySpawnAmount = Utils.ReadWithWorldLevelAndStarsFromConfig<float>(creature, cfg => cfg.spawnAmount);
                        if (configFactorySpawnAmount.HasValue)
                        {
                            spawnAmount = configFactorySpawnAmount.Value;

                            // Adding a random 0 to 1 and truncating rounds up with a chance equal
                            // to the fraction. With 2.4 the count is 3 once the random number
                            // reaches 0.6, else 2. The count includes the creature itself, so 3
                            // means two copies.
                            spawnCount = (int)(spawnAmount + UnityEngine.Random.Range(0.0f, 1.0f));
                            if (spawnCount == 0)
                            {
                                UnityEngine.Object.Destroy(creature.GetComponent<CharacterDrop>());
                                ZNetScene.instance.Destroy(creature.gameObject);
                            }
                            else if (spawnCount > 1)
                            {
                                // spawnIndex starts at 1 because the original counts as the first
                                // of spawnCount.
                                spawnPrefab = ZNetScene.instance.GetPrefab(creature.GetComponent<ZNetView>().GetZDO().GetPrefab());
                                spawnIndex = 1;
                                if (SpawnNextCopy())
                                {
                                    handled = true;
                                    return true;
                                }
                                spawnPrefab = null;
                            }
                        }

                        creature = null;
                    }

                    // Reached when the queue is used up, which empties it, so a later walk sees
                    // only newly queued characters.
                    ReleaseEnumerator();
                    creatureEnumerator = null;
                    checkCreaturesAfterSpawn.Clear();
                    handled = true;
                    return false;
                }
                finally
                {
                    // Only an exception leaves handled false, and then the iterator disposes
                    // itself before the exception passes on.
                    if (!handled)
                        ((IDisposable) this).Dispose();
                }
            }

            /// <summary>
            /// Returns false once spawnIndex reaches spawnCount; otherwise spawns one copy beside
            /// the current creature and makes it Current.
            /// </summary>
            private bool SpawnNextCopy()
            {
                if (spawnIndex >= spawnCount)
                    return false;

                spawnRotation = Quaternion.Euler(0.0f, UnityEngine.Random.Range(0.0f, 360f), 0.0f);
                spawnOffset = UnityEngine.Random.insideUnitSphere;
                spawnedObject = UnityEngine.Object.Instantiate(spawnPrefab, creature.transform.localPosition + spawnOffset, spawnRotation);
                spawnForce = UnityEngine.Random.insideUnitSphere;
                // Flipping the vertical part means the push never sends a copy downward.
                if (spawnForce.y < 0.0f)
                {
                    spawnForce.y = -spawnForce.y;
                }

                sourceMonsterAI = creature.GetComponent<MonsterAI>();
                if (sourceMonsterAI is not null)
                {
                    spawnedMonsterAI = spawnedObject.GetComponent<MonsterAI>();
                    if (spawnedMonsterAI is not null)
                    {
                        if (sourceMonsterAI.m_despawnInDay)
                        {
                            spawnedMonsterAI.SetDespawnInDay(true);
                        }

                        if (sourceMonsterAI.m_eventCreature)
                        {
                            spawnedMonsterAI.SetEventCreature(true);
                        }
                    }
                }

                spawnedCharacter = spawnedObject.GetComponent<Character>();
                spawnedCharacter.SetLevel(creature.GetLevel());
                spawnedObject.GetComponent<Rigidbody>().AddForce(spawnForce, ForceMode.VelocityChange);
                if (creature.GetBaseAI().GetPatrolPoint(out patrolPoint))
                {
                    spawnedCharacter.GetBaseAI().SetPatrolPoint(patrolPoint);
                }

                // -1 marks a creature with no stored alive time, which is then not copied.
                aliveTime = creature.m_nview.GetZDO().GetLong("alive_time", -1L);
                if (aliveTime >= 0L)
                {
                    spawnedCharacter.m_nview.GetZDO().Set("alive_time", aliveTime);
                }

                spawnId = creature.m_nview.GetZDO().GetZDOID("spawn_id");
                if (spawnId != ZDOID.None)
                {
                    spawnedCharacter.m_nview.GetZDO().Set("spawn_id", spawnId);
                }

                currentCharacter = spawnedCharacter;
                state = 1;
                return true;
            }

            /// <summary>
            /// Setting state -1 first makes any later MoveNext return false.
            /// </summary>
            private void ReleaseEnumerator()
            {
                state = -1;
                if (creatureEnumerator == null)
                    return;
                creatureEnumerator.Dispose();
            }

            Character IEnumerator<Character>.Current
            {
                get => currentCharacter;
            }

            void IEnumerator.Reset() => throw new NotSupportedException();

            object IEnumerator.Current
            {
                get => currentCharacter;
            }

            /// <summary>
            /// While state is -2, the first call on the creating thread returns this object itself;
            /// any other call gets a new iterator at state 0.
            /// </summary>
            IEnumerator<Character> IEnumerable<Character>.GetEnumerator()
            {
                if (state == -2 && initialThreadId == Environment.CurrentManagedThreadId)
                {
                    state = 0;
                    return this;
                }
                else
                    return new CreatureLevelIterator(0);
            }

            IEnumerator IEnumerable.GetEnumerator() => ((IEnumerable<Character>) this).GetEnumerator();
        }
}
