/*
 * Tracks creature kills per map zone and turns them into a bonus level. Each zone that has seen a
 * kill gets a persistent networked object built from a hidden prefab registered at scene start.
 * Its kill count and last-kill time live in its ZDO, and a static set holds every loaded instance.
 * A kill adds to the nine zones around the victim, creating any that are missing. A zone's level
 * comes from the highest count in its own 3×3 neighbourhood, compared against comma-separated
 * thresholds. Crossing a threshold is announced and can send an RPC that pins the spot on
 * receiving minimaps for a while; the small minimap also shows the player's current level.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;
using UnityEngine.UI;
using static CreatureLevelControl.CreatureLevelControl;
using Outline = UnityEngine.UI.Outline;

namespace CreatureLevelControl;

public class CreatureSector : MonoBehaviour
{
  /// <summary>
  /// While skipAwake is set, the prefix returns false so ZNetView.Awake does not run at all; the
  /// flag is raised only around building the template prefab.
  /// </summary>
  [UsedImplicitly]
  [HarmonyPatch(typeof(ZNetView), nameof(ZNetView.Awake))]
  private class SkipAwakeInit
  {
    public static bool skipAwake;

    [UsedImplicitly]
    private static bool Prefix() => !skipAwake;
  }

  private struct Pin
  {
    public double removalTime;
    public Minimap.PinData pin;
  }

  [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
  private class PatchCreatureSectors
  {
    [UsedImplicitly]
    private static void Prefix(ZNetScene __instance)
    {
      // AddComponent on an active GameObject runs Awake at once, so without this flag the
      // template's ZNetView would go through its normal Awake like a live object.
      SkipAwakeInit.skipAwake = true;
      GameObject prefab = new("CLLC_CreatureSector")
      {
        hideFlags = HideFlags.HideInHierarchy
      };
      ZNetView netView = prefab.AddComponent<ZNetView>();
      netView.m_persistent = true;
      prefab.AddComponent<CreatureSector>();
      __instance.m_prefabs.Add(prefab);
      SkipAwakeInit.skipAwake = false;
      // CreatureSector.Awake already ran for the template and added it to the set, so the set is
      // replaced afterwards to hold only instantiated sectors; this also drops entries left from
      // an earlier scene.
      creatureSectors = new HashSet<CreatureSector>();
    }
  }

  /// <summary>
  /// Null until the HUD builds the label and again after the minimap is destroyed; every user
  /// checks it before touching it.
  /// </summary>
  private static Text? minimapSectorText;
  private static HashSet<CreatureSector> creatureSectors = new();
  /// <summary>
  /// Pins awaiting removal, oldest first. Update only looks at the front, which works while the
  /// ping time stays the same, since each entry gets the current time plus that value.
  /// </summary>
  private static readonly Queue<Pin> pins = new();
  private ZNetView? zNetView = null;
  [HarmonyPatch(typeof(Hud), nameof(Hud.Awake))]
  public class PatchMinimapAwake
  {
    [UsedImplicitly]
    private static void Postfix()
    {
      RectTransform? minimap = (RectTransform)GameObject.Find("MiniMap").transform.Find("small");
      GameObject obj = new("sectorlevellabel", typeof(RectTransform))
      {
        layer = LayerMask.NameToLayer("UI")
      };
      obj.transform.SetParent(minimap, false);
      RectTransform? rect = (RectTransform)obj.transform;
      rect.sizeDelta = new Vector2(250, 300);
      rect.anchoredPosition = new Vector2(-35, 60);
      minimapSectorText = obj.AddComponent<Text>();
      minimapSectorText.font = Resources.FindObjectsOfTypeAll<Font>().FirstOrDefault(x => x.name == "AveriaSerifLibre-Bold");
      minimapSectorText.fontSize = 12;
      minimapSectorText.text = "Sector Level: 0";
      minimapSectorText.alignment = TextAnchor.LowerRight;
      Outline? outline = obj.AddComponent<Outline>();
      outline.effectColor = Color.black;
      outline.effectDistance = new Vector2(1, -1);
      updateVisibility();

      // Removing before adding keeps a single subscription when the HUD is rebuilt; this relies on
      // visibilityChanged being one static delegate instance.
      displayCreatureSectorLevel.SettingChanged -= visibilityChanged;
      displayCreatureSectorLevel.SettingChanged += visibilityChanged;
    }

    private static readonly EventHandler visibilityChanged = (_, _) => updateVisibility();

    private static void updateVisibility() => minimapSectorText?.gameObject.SetActive(Utils.GetToggle(displayCreatureSectorLevel));
  }
  [HarmonyPatch(typeof(Minimap), nameof(Minimap.OnDestroy))]
  public class PatchMinimapDestroy
  {
    [UsedImplicitly]
    private static void Postfix() => minimapSectorText = null;
  }


  [HarmonyPatch(typeof(Minimap), nameof(Minimap.Update))]
  public class PatchMinimapSectorUpdate
  {
    [UsedImplicitly]
    private static void Postfix()
    {
      // Runs every minimap frame and shows the level from the global thresholds for the local
      // player's zone, without any per-creature star settings.
      if (minimapSectorText != null && Player.m_localPlayer?.m_nview?.GetZDO()?.GetSector() is { } sector)
      {
        minimapSectorText.text = LocalizationWrapper.getTranslationWithPlaceholders("MinimapSectorLevel", "level", sectorBonusLevel(sector).ToString());
      }
    }
  }


  [HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake))]
  private static class RegisterRPCPatch
  {
    [UsedImplicitly]
    private static void Postfix()
    {
      ZRoutedRpc.instance.Register<ZPackage>("cllc creaturesectorlevelup", HandleSectorLevelUp);
    }

    private static void HandleSectorLevelUp(long id, ZPackage package)
    {
      // A dedicated server has no map to ping.
      if (Minimap.instance == null) return;
      // Fields are read in the order increaseSectorKills writes them: position, then name.
      Vector3 position = package.ReadVector3();
      string name = package.ReadString();
      Minimap.PinData? pin = Minimap.instance.AddPin(position, Minimap.PinType.EventArea, name, false, false, 0L, new Splatform.PlatformUserID());
      // Removal time is this client's network time plus the configured ping time; Update removes
      // the pin once that passes.
      pins.Enqueue(new Pin
      {
        removalTime = ZNet.instance.GetTimeSeconds() + creatureSectorPingTime.Value,
        pin = pin
      });
    }
  }


  public float sectorKills
  {
    get
    {
      // With a reset time of 30, a sector whose last kill is over 1800 seconds old reads as 0
      // kills. The stored value stays, but the next kill adds to the 0 and overwrites it. A reset
      // time of 0 disables this.
      if (creatureSectorResetTime.Value != 0 && lastSectorKill <= ZNet.instance.GetTimeSeconds() - 60 * creatureSectorResetTime.Value) return 0;
      return zNetView.GetZDO().GetFloat("kills");
    }
    private set => zNetView.GetZDO().Set("kills", value);
  }

  private float lastSectorKill
  {
    get => zNetView.GetZDO().GetFloat("last kill");
    set => zNetView.GetZDO().Set("last kill", value);
  }

  public static CreatureSector? currentSector(ZNetView netView)
  {
    Vector2s sector = netView.GetZDO().GetSector();
    // Returns the first loaded sector in exactly the same zone, or null when that zone has none
    // yet.
    return creatureSectors.FirstOrDefault(creatureSector => creatureSector.zNetView.GetZDO().GetSector() == sector);
  }
  /// <summary>
  /// Entries that fail to parse or equal zero are dropped, so "10, 25, x, 0" yields 10 and 25 in
  /// the written order.
  /// </summary>
  private static IEnumerable<float> SectorLevels => creatureSectorLevelUp.Value.Split(',').Select(s => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float level) ? level : 0).Where(level => level != 0);
  [UsedImplicitly]
  public void Awake()
  {
    creatureSectors.Add(this);
    zNetView = GetComponent<ZNetView>();
  }

  [UsedImplicitly]
  public void OnDestroy() => creatureSectors.Remove(this);

  /// <summary>
  /// Scans from the last threshold down and returns one more than the index of the first threshold
  /// strictly below the kill count. With thresholds 10 and 25, 30 kills gives 2, 25 gives 1 and 10
  /// gives 0.
  /// </summary>
  static int sectorBonusLevel(float kills, float[] sectorLevels)
  {
    for (int i = sectorLevels.Length - 1; i >= 0; --i)
      if (kills > sectorLevels[i]) return i + 1;
    return 0;
  }
  public static int sectorBonusLevel(Character character)
  {
    float[]? starThresholds = Utils.ReadWithWorldLevelFromConfig(character, c => c.sectorStars);
    int starMultiplier = 1;

    // A single non-positive entry is a multiplier, not a threshold: [-2] doubles the level from
    // the global thresholds, and [0] makes it always 0.
    if (starThresholds != null && starThresholds.Length == 1 && starThresholds[0] <= 0)
    {
      starMultiplier = (int)-starThresholds[0];
      starThresholds = null;
    }

    return sectorBonusLevel(character.GetComponent<ZNetView>().GetZDO().GetSector(), starThresholds, starMultiplier);
  }
  public static int sectorBonusLevel(Vector2s sector, float[]? starThresholds = null, int starMultiplier = 1)
  {
    if (starThresholds == null) starThresholds = SectorLevels.ToArray();

    // Uses the highest count among sectors in the 3×3 block of zones around the target, so a zone
    // inherits its neighbours' level; sectors whose ZDO is gone are skipped.
    float maxKills = 0;
    foreach (CreatureSector creatureSector in creatureSectors)
    {
      if (creatureSector.zNetView.GetZDO()?.GetSector() is Vector2s currentZdoSector)
      {
        Vector2s distance = currentZdoSector - sector;
        if (Math.Abs(distance.x) <= 1
            && Math.Abs(distance.y) <= 1
            && maxKills < creatureSector.sectorKills)
        {
          maxKills = creatureSector.sectorKills;
        }
      }
    }

    return sectorBonusLevel(maxKills, starThresholds) * starMultiplier;
  }


  /// <summary>
  /// Every loaded sector runs this against the one shared queue, so later calls in the same frame
  /// find nothing left to remove.
  /// </summary>
  [UsedImplicitly]
  public void Update()
  {
    while (pins.Count > 0 && pins.Peek().removalTime < ZNet.instance.GetTimeSeconds()) Minimap.instance.RemovePin(pins.Dequeue().pin);
  }

  private void increaseSectorKills(List<CreatureSector> neighborSectors, float count)
  {
    // The maximum includes this sector and is taken before its own increment. With two neighbours
    // at 10, the first one raised reaches 11 and may announce. The second then sees a maximum of
    // 11, reaches 11 itself and stays silent, so one kill normally announces once.
    float maxKills = neighborSectors.Max(creatureSector => creatureSector.sectorKills);

    sectorKills += count;

    // Announces only when this sector overtakes the neighbourhood and the number of thresholds
    // below its count changes. With thresholds 10 and 25 and a previous maximum of 10, reaching 11
    // raises that number from 0 to 1.
    if (sectorKills > maxKills
        && SectorLevels.Count(s => s < maxKills) != SectorLevels.Count(s => s < sectorKills)
        )
    {
      // Names the local player, since the kill is counted on the client that owns the dead
      // creature.
      string text = LocalizationWrapper.getTranslationWithPlaceholders("CreatureSectorLevelIncrease", "player", Player.m_localPlayer.GetHoverName());
      foreach (Player player in Player.GetAllPlayers())
      {
        switch (creatureSectorAnnouncementScope.Value)
        {
          case CreatureSectorAnnouncementScope.Global:
            player.Message(MessageHud.MessageType.Center, text);
            break;
          case CreatureSectorAnnouncementScope.Local:
          {
            Vector3 distance = player.transform.position - transform.position;
            // Local scope reaches players within 96 units (1.5 × 64) of this sector's object on
            // both x and z.
            if (Math.Max(Math.Abs(distance.x), Math.Abs(distance.z)) < 64 * 1.5f)
              player.Message(MessageHud.MessageType.Center, text);
            break;
          }
        }
      }

      if (creatureSectorPingTime.Value > 0)
      {
        ZPackage package = new();
        package.Write(Player.m_localPlayer.transform.position);
        package.Write(Player.m_localPlayer.GetPlayerName());

        ZRoutedRpc.instance.InvokeRoutedRPC(0, "cllc creaturesectorlevelup", package);
      }
    }
    // Stamped on every kill, whether or not anything was announced, which restarts the reset
    // timer.
    lastSectorKill = (float)ZNet.instance.GetTimeSeconds();
  }
  public static void increaseSectorKills(Character character)
  {
    ZNetView netView = character.GetComponent<ZNetView>();
    // Only the owner of the dead creature's ZDO counts the kill, so other clients seeing the same
    // death add nothing.
    if (!netView.GetZDO().IsOwner()) return;

    Vector2s sector = netView.GetZDO().GetSector();
    // Offsets of the nine zones that still lack a sector object; each sector found removes its
    // offset, and whatever remains is created below.
    Dictionary<int, HashSet<int>> neighborOffsets = new()
    {
      { -1, new HashSet<int>{-1, 0, 1} },
      { 0, new HashSet<int>{-1, 0, 1} },
      { 1, new HashSet<int>{-1, 0, 1} }
    };
    List<CreatureSector> sectors = new();
    foreach (CreatureSector creatureSector in creatureSectors)
    {
      Vector2s distance = creatureSector.zNetView.GetZDO().GetSector() - sector;
      if (Math.Abs(distance.x) <= 1 && Math.Abs(distance.y) <= 1)
      {
        neighborOffsets[distance.x].Remove(distance.y);
        sectors.Add(creatureSector);
      }
    }

    foreach (KeyValuePair<int, HashSet<int>> kv in neighborOffsets)
      foreach (int i in kv.Value)
      {
        Vector2s sectorPos = sector + new Vector2s(kv.Key, i);
        Vector3 worldSectorPosition = ZoneSystem.GetZonePos(sectorPos);
        // This copy runs the ZNetView and CreatureSector Awake normally, so it joins
        // creatureSectors with its own ZDO.
        GameObject sectorObject = Instantiate(ZNetScene.instance.GetPrefab("CLLC_CreatureSector"), worldSectorPosition, Quaternion.identity);
        sectors.Add(sectorObject.GetComponent<CreatureSector>());
      }

    // Every sector in the block, old or new, gets the same amount: the per-creature sector count,
    // or 1 when none is set.
    float? increaseCount = Utils.ReadWithWorldLevelAndStarsFromConfig(character, c => c.sectorCount);
    foreach (CreatureSector creatureSector in sectors) creatureSector.increaseSectorKills(sectors, increaseCount ?? 1);
  }

  /// <summary>
  /// Resets by claiming and destroying every sector in the 3×3 block around the given object; the
  /// next kill there creates fresh ones at zero.
  /// </summary>
  public static void resetSectorKills(ZNetView netView)
  {
    Vector2s sector = netView.GetZDO().GetSector();

    foreach (CreatureSector creatureSector in creatureSectors)
    {
      Vector2s distance = creatureSector.zNetView.GetZDO().GetSector() - sector;
      if (Math.Abs(distance.x) <= 1 && Math.Abs(distance.y) <= 1)
      {
        creatureSector.GetComponent<ZNetView>().ClaimOwnership();
        ZNetScene.instance.Destroy(creatureSector.gameObject);
      }
    }
  }
}
