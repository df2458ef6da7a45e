/*
 * Keeps one cluster's population bookkeeping: the set of citizens, and the idle, homeless and
 * living-tribe views that RefreshCitizens rebuilds from that set. Citizens arrive through
 * AddCitizens, Merge or a rebuild from buildings, and leave through TransferCitizens or death;
 * each path updates traits, shelter placement, crime and telemetry. Shelter placement always tries
 * the best shelters first and then falls back to shacks. The simulation methods build per-tribe
 * queues in TransferCache, which have to be prepared before they are read or moved and cleared
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PC.Citizens;
using Sirenix.Utilities;
using UnityEngine;
using Zenject;
using IXRANEX;

namespace PC
{
  public class PCClusterCitizenManager : VMSerializableScriptableObject
  {
    [field: SerializeField]
    public event Action EventIdleCitizenCountChanged;

    [field: SerializeField]
    public event Action<PCCluster, PCCluster> EventCitizensTransferred;

    public event Action EventNonSerializedCitizensRefreshed;

    [Inject]
    private PCClusterManager ClusterManager;

    [Inject]
    private PCCitizenManager CitizenManager;

    [Inject]
    private PCTelemetryManager TelemetryManager;

    [Inject]
    private PCBuildingManager BuildingManager;

    [field: SerializeField]
    public HashSet<PCCitizen> Citizens { get; private set; } = new HashSet<PCCitizen>();

    [field: SerializeField]
    public List<PCCitizen> IdleCitizens { get; private set; } = new List<PCCitizen>();

    [field: SerializeField]
    public HashSet<PCCitizen> HomelessCitizens { get; private set; } = new HashSet<PCCitizen>();

    [field: SerializeField]
    public List<PCCitizenTribe> Tribes { get; private set; } = new List<PCCitizenTribe>();

    [field: SerializeField]
    public PCCluster Cluster { get; private set; }

    [field: SerializeField]
    public PCCitizenWorkforceDistributor WorkforceDistributor { get; private set; }

    [field: SerializeField]
    public IBuildingAccommodationDistributor AccommodationDistributor { get; private set; }

    [field: SerializeField]
    public PCClusterCrimeManager ClusterCrimeManager { get; private set; }

    [field: SerializeField]
    public PCClusterCitizenStatusManager CitizenStatusManager { get; private set; }

    [field: SerializeField]
    public Dictionary<PCCitizenTribe, LinkedList<PCCitizen>> TransferCache { get; private set; }

    /// <summary>
    /// Stores the cluster, subscribes to tribe unrest (OnDestroy unsubscribes) and creates the four
    /// helper managers, passing this instance to each one's Initialize. Call it before anything
    /// that touches Cluster or the helpers.
    /// </summary>
    public void Initialize(PCCluster cluster)
    {
      Cluster = cluster;
      CitizenManager.GetState().EventTribeUnrestChanged += OnTribeUnrestChanged;
      WorkforceDistributor = GenericFactory.Create<PCCitizenWorkforceDistributor>(this);
      WorkforceDistributor.Initialize(this);
      AccommodationDistributor = GenericFactory.Create<PCBuildingAccommodationDistributor>(this);
      AccommodationDistributor.Initialize(this);
      ClusterCrimeManager = GenericFactory.Create<PCClusterCrimeManager>(this);
      ClusterCrimeManager.Initialize(this);
      CitizenStatusManager = GenericFactory.Create<PCClusterCitizenStatusManager>(this);
      CitizenStatusManager.Initialize(this);
    }

    private void RefreshTraitsInCitizens(List<PCCitizen> citizens, bool traitActivation)
    {
      Cluster.ClusterTraitsManager.RefreshTraitsInCitizens(citizens, traitActivation);
    }

    /// <summary>
    /// Rebuilds the idle, homeless and tribe views from Citizens and recomputes crime. The
    /// idle-count event fires only when the idle or homeless count changed. For example, 4 idle
    /// before and 6 after sends +2 to telemetry; equal counts on both send nothing. The refresh
    /// event always fires.
    /// </summary>
    public void RefreshCitizens()
    {
      // Re-links every member to this manager first, so citizens that were just added report to
      // this cluster.
      foreach (PCCitizen citizen in Citizens)
      {
        citizen.SetClusterCitizenManager(this);
      }

      int idleCountBefore = IdleCitizens.Count;
      IdleCitizens.Clear();
      IdleCitizens.AddRange(Citizens.Where(c => !IdleCitizens.Contains(c) && c.IsIdle() && c.IsAlive()));
      int homelessCountBefore = HomelessCitizens.Count;
      HomelessCitizens.Clear();
      HomelessCitizens.AddRange(Citizens.Where(c => c.IsHomeless() && c.IsAlive()));
      Tribes.Clear();
      // Only living citizens are grouped, so a tribe whose members here are all dead is dropped,
      // and OnTribeUnrestChanged then ignores it.
      Tribes.AddRange(Citizens.Where(c => c.IsAlive()).GroupBy(c => c.Tribe)
        .Select(group => group.Key));
      ClusterCrimeManager.RefreshCrime();
      int idleCountChange = IdleCitizens.Count - idleCountBefore;
      if (idleCountChange != 0 || homelessCountBefore != HomelessCitizens.Count)
      {
        CallClusterIdleCountChangeEventInTelemetry(idleCountChange);
        EventIdleCitizenCountChanged?.Invoke();
      }

      EventNonSerializedCitizensRefreshed?.Invoke();
    }

    public int GetCitizensInClusterWithActiveStatus(string statusId)
    {
      return CitizenStatusManager.GetCitizensInClusterWithActiveStatus(statusId, Cluster);
    }

    public int GetTotalCitizensWithActiveStatus(string statusId)
    {
      return CitizenStatusManager.GetTotalCitizensWithActiveStatus(statusId);
    }

    public float GetCitizensWithStatusPercentage(string statusId)
    {
      return CitizenStatusManager.GetCitizensWithStatusPercentage(statusId);
    }

    /// <summary>
    /// Counts citizens whose disease manager reports them sick; an empty set gives 0.
    /// </summary>
    public int GetTotalSickCitizens()
    {
      return Citizens.Count > 0 ? Citizens.Count(citizen => citizen.CitizenDiseaseManager.IsSick()) : 0;
    }

    /// <summary>
    /// Returns the share of this cluster's citizens living in shelters that have electricity.
    /// Example: 40 citizens with powered shelters holding 10 and 20 gives 30/40 = 0.75. With no
    /// citizens it returns 0 instead of dividing by zero.
    /// </summary>
    public float GetPopulationShelteredWithElectricity()
    {
      int residentCount = Citizens.Count;
      List<PCBuildingFunctionModuleCitizensHolder> list = (from shelter in AccommodationDistributor.GetRegisteredShelters
        where shelter.HasElectricityProvided()
        select shelter).ToList<PCBuildingFunctionModuleCitizensHolder>();
      int count =
        list.IsNullOrEmpty<PCBuildingFunctionModuleCitizensHolder>() ? 0 : list.Sum(s => s.AccommodatedCitizens.Count<PCCitizen>());
      return residentCount <= 0 ? 0.0f : count / (float)residentCount;
    }

    /// <summary>
    /// Rebuilds Citizens from the buildings: living workers of every workforce and idle living
    /// residents of every holder. Traits are switched off on the old set and on again on the new
    /// one. Telemetry records the whole old set as removed and the new set as added, both under
    /// "Move".
    /// </summary>
    public void SetCitizensBasedOnBuildings()
    {
      List<PCCitizen> oldCitizens = new List<PCCitizen>(Citizens);
      RefreshTraitsInCitizens(Citizens.ToList(), false);
      Citizens.Clear();
      SetCitizensCountChangeTelemetryEvent(oldCitizens, false, "Move");
      foreach (PCBuildingInstance buildingInstance in Cluster.ClusterBuildingManager.BuildingInstances)
      {
        PCBuildingFunctionWithWorkforces activeFunction = buildingInstance.ActiveFunction as PCBuildingFunctionWithWorkforces;
        if (activeFunction)
        {
          foreach (PCCitizenWorkforce workforce in activeFunction.Workforces)
          {
            foreach (PCCitizen workingCitizen in workforce.WorkingCitizens)
            {
              if (workingCitizen.IsAlive())
              {
                Citizens.Add(workingCitizen);
              }
            }
          }
        }

        if (buildingInstance.ActiveFunction as IPCBuildingFunctionModuleCitizensHolderProvider is
            { } citizensHolderProvider)
        {
          foreach (PCCitizen accommodatedCitizen in citizensHolderProvider.CitizensHolderModule.AccommodatedCitizens)
          {
            if (accommodatedCitizen.IsIdle() && accommodatedCitizen.IsAlive())
            {
              Citizens.Add(accommodatedCitizen);
            }
          }
        }

        // Travelers are linked to this manager but are not added to Citizens, so the citizen
        // counts leave them out; GetTravelersCount counts them.
        if (buildingInstance.ActiveFunction as IPCBuildingFunctionModuleTravelersHolderProvider is
            { } travelersHolderProvider)
        {
          foreach (var travelersOfTribe in travelersHolderProvider.TravelersHolderModule.Travelers)
          {
            foreach (var citizen in travelersOfTribe.Value)
            {
              citizen.SetClusterCitizenManager(this);
            }
          }
        }
      }

      // Skips trait and telemetry work when the buildings gave no citizens, but the refresh and
      // accommodation below still run so the derived views are emptied.
      if (Citizens.Count > 0)
      {
        RefreshTraitsInCitizens(Citizens.ToList(), true);
        SetCitizensCountChangeTelemetryEvent(Citizens, true, "Move");
      }

      RefreshCitizensAndTryToAccommodate();
    }

    /// <summary>
    /// Passes on only homeless citizens with no residence at all, so citizens already in some
    /// residence are left where they are.
    /// </summary>
    public void RefreshCitizensAndTryToAccommodate()
    {
      RefreshCitizens();
      AddHomelessCitizens(HomelessCitizens.Where(c => !c.Residence).ToList());
    }

    /// <summary>
    /// Adds only living citizens not already present, refreshes the views, fills the best shelters,
    /// then tries a shack for each passed citizen near the given buildings. Telemetry counts only
    /// the new citizens under the given source name.
    /// </summary>
    public void AddCitizens(IEnumerable<PCCitizen> citizens, string sourceName = "", List<PCBuildingInstance> buildingsNearby = null)
    {
      List<PCCitizen> newCitizens = citizens.Except(Citizens).Where(c => c.IsAlive()).ToList();
      Citizens.AddRange(newCitizens);
      RefreshCitizens();
      TryToAccommodateCitizensToBestShelters();
      foreach (PCCitizen citizen in citizens)
      {
        citizen.IsTraveler = false;
        AccommodationDistributor.TryToAccommodateCitizenInShack(citizen, buildingsNearby);
      }

      SetCitizensCountChangeTelemetryEvent(newCitizens, true, sourceName);
      RefreshTraitsInCitizens(citizens.ToList(), true);
    }

    /// <summary>
    /// Sends one telemetry event per tribe, negated when countRise is false. Example: removing 3 of
    /// one tribe and 2 of another sends -3 and -2. Nothing is sent for an empty sequence or before
    /// the telemetry host is initialized.
    /// </summary>
    private void SetCitizensCountChangeTelemetryEvent(IEnumerable<PCCitizen> citizens, bool countRise = true,
      string sourceName = "")
    {
      if (!TelemetryManager.HostIsInitialized || !citizens.Any())
      {
        return;
      }

      citizens.GroupBy(citizen => citizen.Tribe).ToList().ForEach(result =>
        CallClusterCitizenCountChangeEventInTelemetry(countRise ? result.Count() : -result.Count(),
          result.Key, sourceName));
    }

    /// <summary>
    /// Picks citizens per requested tribe in a fixed order: healthy idle citizens first, then
    /// healthy workers who are not police, then healthy police. Example: asking for 5 with 2
    /// healthy idle and 6 such workers takes the 2 idle and 3 workers. The whole selection is then
    /// handed to the list overload in one call.
    /// </summary>
    public void TransferCitizens(PCCluster transferToCluster, List<Tuple<PCCitizenTribe, int>> citizensPerTribeToTransfer)
    {
      List<PCCitizen> citizensToTransfer = new List<PCCitizen>();
      foreach (Tuple<PCCitizenTribe, int> tribeToCount in citizensPerTribeToTransfer)
      {
        List<PCCitizen> healthyIdleOfTribe = IdleCitizens
          .Where(c => c.Tribe == tribeToCount.Item1 && !c.CitizenDiseaseManager.IsSick()).ToList();
        if (tribeToCount.Item2 <= healthyIdleOfTribe.Count())
        {
          // Idle citizens that are taken are removed from IdleCitizens, so a later entry for the
          // same tribe cannot pick them again.
          AddRangeAndRemoveFromIdleCitizens(healthyIdleOfTribe.Take(tribeToCount.Item2), citizensToTransfer);
          continue;
        }

        AddRangeAndRemoveFromIdleCitizens(healthyIdleOfTribe, citizensToTransfer);
        int missingCount = tribeToCount.Item2 - healthyIdleOfTribe.Count();
        // Workers are split by whether they are police, so police are only taken once the other
        // workers run out.
        IEnumerable<IGrouping<bool, PCCitizen>> healthyWorkersByPoliceman = (from c in Citizens
          where c.Tribe == tribeToCount.Item1 && !c.IsIdle() && !c.CitizenDiseaseManager.IsSick()
          select c).GroupBy(c => c.IsPoliceman());
        List<PCCitizen> nonPoliceWorkers = healthyWorkersByPoliceman.Where(g => !g.Key).SelectMany(g => g).ToList();
        if (missingCount <= nonPoliceWorkers.Count)
        {
          nonPoliceWorkers = nonPoliceWorkers.Take(missingCount).ToList();
        }
        else
        {
          // Takes every non-police worker; missingCount is then what police must make up. Example: asking
          // for 10 with 3 idle and 4 workers leaves 3 to take from police.
          nonPoliceWorkers = nonPoliceWorkers.Take(nonPoliceWorkers.Count).ToList();
          missingCount -= nonPoliceWorkers.Count;
          List<PCCitizen> policemen = healthyWorkersByPoliceman.Where(g => g.Key).SelectMany(g => g).Take(missingCount)
            .ToList();
          if (!policemen.IsNullOrEmpty())
          {
            citizensToTransfer.AddRange(policemen);
          }
        }

        citizensToTransfer.AddRange(nonPoliceWorkers);
      }

      TransferCitizens(transferToCluster, citizensToTransfer);
    }

    /// <summary>
    /// Detaches citizens from this cluster: removes them from the sets, switches their traits off,
    /// takes them out of their residence and, unless told otherwise, out of non-idle workplaces. If
    /// the target is reachable from this cluster's center tile, or this is initialization, they are
    /// added to it at once; otherwise they are sent through the best-fitting pier. Both clusters
    /// then receive the transferred event.
    /// </summary>
    public void TransferCitizens(PCCluster transferToCluster, List<PCCitizen> citizensToTransfer,
      bool unregisterFromWorkplaces = true, bool isInitialization = false)
    {
      foreach (PCCitizen citizen in citizensToTransfer)
      {
        // Removal happens before the trait refresh and the residence cleanup, so by the time the
        // citizens leave their homes they no longer belong to this cluster.
        IdleCitizens.Remove(citizen);
        Citizens.Remove(citizen);
        citizen.UnsetClusterCitizenManager();
      }

      RefreshTraitsInCitizens(citizensToTransfer, false);
      foreach (PCCitizen citizen in citizensToTransfer)
      {
        if (citizen.HasResidence())
        {
          citizen.Residence.RemoveCitizen(citizen);
        }

        if (unregisterFromWorkplaces && !citizen.IsIdle())
        {
          citizen.UnregisterFromAllWorkplaces(true);
        }
      }

      SetCitizensCountChangeTelemetryEvent(citizensToTransfer, false, "Move");
      // A null target still strips the citizens from this cluster; they are only dropped without
      // being added anywhere else.
      if (transferToCluster)
      {
        if (transferToCluster.GetCluster().CenterTile.IsOnAvailableRegion(Cluster.CenterTile) || isInitialization)
        {
          transferToCluster.ClusterCitizenManager.AddCitizens(citizensToTransfer, "Move");
        }
        else
        {
          BuildingManager.GetState().CreatedStructures.GetBestFittingPier(Cluster, transferToCluster.CenterTile).CreateTransfer(
            citizensToTransfer, transferToCluster);
        }

        // The number of citizens moved is passed on so disease can spread along with them.
        Cluster.ClusterDiseaseManager.TryTransferDiseaseToCluster(transferToCluster, citizensToTransfer.Count);
      }

      RefreshCitizensAndTryToAccommodate();
      // Reports the whole transferred count as an idle decrease, whether or not each citizen was
      // idle.
      CallClusterIdleCountChangeEventInTelemetry(-citizensToTransfer.Count);
      EventIdleCitizenCountChanged?.Invoke();
      EventCitizensTransferred?.Invoke(Cluster, transferToCluster);
      if (transferToCluster != null)
      {
        transferToCluster.ClusterCitizenManager.EventCitizensTransferred?.Invoke(Cluster, transferToCluster);
      }
    }

    /// <summary>
    /// Adds the picked citizens to the transfer list and takes them out of IdleCitizens so they are
    /// not picked twice.
    /// </summary>
    private void AddRangeAndRemoveFromIdleCitizens(IEnumerable<PCCitizen> source, List<PCCitizen> destination)
    {
      destination.AddRange(source);
      foreach (PCCitizen citizen in source)
      {
        IdleCitizens.Remove(citizen);
      }
    }

    /// <summary>
    /// Takes in every citizen of the other cluster, without filtering for living citizens or
    /// members already present. HashSet ignores duplicates. The other cluster's own collections are
    /// not changed here.
    /// </summary>
    public void Merge(PCCluster clusterToMerge)
    {
      HashSet<PCCitizen> citizens = clusterToMerge.ClusterCitizenManager.Citizens;
      Citizens.AddRange(citizens);
      RefreshCitizens();
      RefreshTraitsInCitizens(citizens.ToList(), true);
      clusterToMerge.ClusterDiseaseManager.TryTransferDiseaseToCluster(Cluster, citizens.Count);
      SetCitizensCountChangeTelemetryEvent(citizens, true, "Cluster merge");
    }

    /// <summary>
    /// Adding a citizen who is already idle does nothing and emits no event. Any other call changes
    /// the list, reports +1 or -1 to telemetry and fires the idle-count event.
    /// </summary>
    public void SetCitizenIdleState(PCCitizen citizen, bool idle)
    {
      if (idle)
      {
        if (IdleCitizens.Contains(citizen))
        {
          return;
        }

        IdleCitizens.Add(citizen);
      }
      else
      {
        IdleCitizens.Remove(citizen);
      }

      CallClusterIdleCountChangeEventInTelemetry(idle ? 1 : -1);
      EventIdleCitizenCountChanged?.Invoke();
    }

    /// <summary>
    /// Ignores null citizens, citizens belonging to another cluster's manager and any call made
    /// while resettlement is running. Otherwise the citizen is marked homeless, the best shelters
    /// are filled and a shack is tried as a last resort.
    /// </summary>
    public void AddHomelessCitizen(PCCitizen citizen)
    {
      if (!citizen)
      {
        Debug.LogError("AddHomelessCitizen Trying to add null citizen to the collection!!!");
        return;
      }

      if (citizen.ClusterCitizenManager != this || AccommodationDistributor.ResettlementManager &&
        AccommodationDistributor.ResettlementManager.IsResettlementing)
      {
        return;
      }

      HomelessCitizens.Add(citizen);
      RefreshHomelessCitizensSet();
      TryToAccommodateCitizensToBestShelters();
      AccommodationDistributor.TryToAccommodateCitizenInShack(citizen);
    }

    /// <summary>
    /// Unlike the single-citizen version, this does not check ownership or resettlement; nulls are
    /// stripped from the set and skipped for the shack attempt.
    /// </summary>
    public void AddHomelessCitizens(List<PCCitizen> citizens)
    {
      HomelessCitizens.AddRange(citizens);
      RefreshHomelessCitizensSet();
      TryToAccommodateCitizensToBestShelters();
      foreach (PCCitizen citizen in citizens.Where(citizen => citizen != null))
      {
        AccommodationDistributor.TryToAccommodateCitizenInShack(citizen);
      }
    }

    /// <summary>
    /// Replaces the homeless set with a copy that has no null entries and logs a warning if any
    /// were found.
    /// </summary>
    private void RefreshHomelessCitizensSet()
    {
      bool wasEmptyElement = false;
      HomelessCitizens = HomelessCitizens.Where(citizen =>
      {
        if (citizen != null)
        {
          return true;
        }

        wasEmptyElement = true;
        return false;
      }).ToHashSet<PCCitizen>();
      if (wasEmptyElement)
      {
        Debug.LogWarning("RefreshHomelessCitizensSet At least one of collection element was null!!!");
      }
    }

    /// <summary>
    /// Pulls idle citizens, filtered by skill (or any citizen when skill is null) and optionally by
    /// tribe, from other clusters in the order ClusterManager lists them until the requested count
    /// is met. Example: asking for 5 when the first cluster has 3 matches and the next has 4 takes
    /// 3, then 2.
    /// </summary>
    public void AddSkilledIdleCitizensFromOtherClusters(PCCitizenSkill skill, int citizensCount,
      bool isInitialization, List<PCCitizenTribe> forTribes = null)
    {
      // Returns at once if no idle citizens exist in any cluster.
      if (CitizenManager.GetIdleCitizenCount() == 0)
      {
        return;
      }

      PCCluster cluster;
      foreach (var cl in ClusterManager.GetClusters())
      {
        cluster = cl;
        if (cluster == Cluster)
        {
          continue;
        }

        if (citizensCount <= 0)
        {
          break;
        }

        var skilledIdleCitizens = ((forTribes != null ? cluster.ClusterCitizenManager.GetIdleCitizenOfTribes(forTribes) : cluster.ClusterCitizenManager.IdleCitizens)
            .Where(c => skill == null || c.Tribe.TribeSkills.HasSkill(skill))).ToList();
        if (skilledIdleCitizens.Any<PCCitizen>())
        {
          int transferCount = Mathf.Min(skilledIdleCitizens.Count<PCCitizen>(), citizensCount);
          // The first transferCount matches are taken; isInitialization lets the transfer skip the
          // reachability check and add the citizens directly.
          cluster.ClusterCitizenManager.TransferCitizens(Cluster, skilledIdleCitizens.GetRange(0, transferCount),
            true, isInitialization);
          citizensCount -= transferCount;
        }
      }
    }

    /// <summary>
    /// Returns living homeless citizens without a shack whose tribe passes the filter. If there are
    /// none, it falls back to this cluster's citizens in the worst-located shacks, so the shelter
    /// loops can move shack dwellers into better housing.
    /// </summary>
    private List<PCCitizen> GetHomelessCitizensWithFirstAccommodationPriority(
      IReadOnlyCollection<PCCitizenTribe> tribesFilter)
    {
      List<PCCitizen> list = (from h in HomelessCitizens
        where h.IsAlive() && !h.HasShack() && tribesFilter.Contains(h.Tribe)
        select h).ToList();
      if (list.Count == 0)
      {
        foreach (PCBuildingFunctionModuleCitizensHolder homelessShelter in AccommodationDistributor
                   .GetTheWorstLocatedShacks(tribesFilter))
        {
          list.AddRange(homelessShelter.AccommodatedCitizens.Where(c => Citizens.Contains(c)));
        }
      }

      return list;
    }

    /// <summary>
    /// Repeats: asks for the priority list, then lets shelterMethod place citizens from it. The
    /// loop ends when the list comes back empty or shelterMethod returns false. The tribe filter is
    /// read again on every pass, so changes in allocatable tribes are picked up.
    /// </summary>
    private void TryToShelterCitizens(Func<List<PCCitizen>, bool> shelterMethod,
      Func<IReadOnlyCollection<PCCitizenTribe>> tribesFilter)
    {
      if (shelterMethod == null)
      {
        return;
      }

      for (List<PCCitizen> citizensToAccommodate =
             GetHomelessCitizensWithFirstAccommodationPriority(tribesFilter());
           citizensToAccommodate.Count > 0;
           citizensToAccommodate = GetHomelessCitizensWithFirstAccommodationPriority(tribesFilter()))
      {
        if (!shelterMethod(citizensToAccommodate))
        {
          break;
        }
      }
    }

    /// <summary>
    /// For each tribe, asks for the best shelter with a free slot and fills it from the end of the
    /// list until AddCitizen refuses, then asks for the next shelter. It stops with that tribe when
    /// no shelter has room.
    /// </summary>
    private void TryToAccommodateCitizensToBestShelters()
    {
      TryToShelterCitizens(delegate(List<PCCitizen> citizensToAccommodate)
      {
        foreach (IGrouping<PCCitizenTribe, PCCitizen> grouping in from c in citizensToAccommodate
                 group c by c.Tribe)
        {
          List<PCCitizen> list = grouping.ToList<PCCitizen>();
          while (list.Count > 0)
          {
            PCBuildingFunctionModuleCitizensHolder buildingFunctionModuleCitizensHolder =
              AccommodationDistributor.FindBestShelterWithFreeSlot(grouping.Key);
            if (buildingFunctionModuleCitizensHolder == null)
            {
              break;
            }

            // Walking backwards lets RemoveAt drop placed citizens without moving the indexes that
            // are still to be visited.
            for (int index = list.Count - 1; index >= 0; index--)
            {
              if (!ShelterCitizen(buildingFunctionModuleCitizensHolder, list[index]))
              {
                break;
              }

              list.RemoveAt(index);
            }
          }
        }

        return true;
      }, () => AccommodationDistributor.GetTribesThatCanBeAllocated());
    }

    /// <summary>
    /// Fills one shelter with citizens of its allowed tribes, in list order. The first refusal ends
    /// the whole attempt, since the shelter is then full.
    /// </summary>
    public void TryToAccommodateCitizensToSpecificShelter(
      PCBuildingFunctionModuleCitizensHolder citizenHolder)
    {
      if (!citizenHolder.IsProvidingShelter)
      {
        return;
      }

      TryToShelterCitizens(delegate(List<PCCitizen> citizensToAccommodate)
      {
        for (int index = 0; index < citizensToAccommodate.Count; index++)
        {
          if (!ShelterCitizen(citizenHolder, citizensToAccommodate[index]))
          {
            return false;
          }
        }

        return true;
      }, new Func<IReadOnlyCollection<PCCitizenTribe>>(citizenHolder.CitizenTribeFilter.GetAllowedTribes));
    }

    /// <summary>
    /// Places at most one citizen: the delegate returns false after the first attempt, so the loop
    /// runs only once.
    /// </summary>
    public void TryToAccommodateCitizenToSpecificShelter(
      PCBuildingFunctionModuleCitizensHolder citizenHolder)
    {
      if (!citizenHolder.IsProvidingShelter)
      {
        return;
      }

      TryToShelterCitizens(delegate(List<PCCitizen> citizensToAccommodate)
      {
        if (citizensToAccommodate.Count > 0)
        {
          ShelterCitizen(citizenHolder, citizensToAccommodate[0]);
        }

        return false;
      }, new Func<IReadOnlyCollection<PCCitizenTribe>>(citizenHolder.CitizenTribeFilter.GetAllowedTribes));
    }


    /// <summary>
    /// A citizen leaves the homeless set only when the holder still shelters and accepts them; a
    /// refused citizen stays homeless.
    /// </summary>
    private bool ShelterCitizen(
      PCBuildingFunctionModuleCitizensHolder citizenHolder, PCCitizen citizen)
    {
      if (!citizenHolder.IsProvidingShelter || !citizenHolder.AddCitizen(citizen))
      {
        return false;
      }

      HomelessCitizens.Remove(citizen);
      return true;
    }

    public List<PCCitizen> GetCitizenOfTribe(PCCitizenTribe tribe)
    {
      return Citizens.Where(citizen => citizen.Tribe == tribe).ToList();
    }

    public List<PCCitizen> GetIdleCitizenOfTribe(PCCitizenTribe tribe)
    {
      return IdleCitizens.Where(citizen => citizen.Tribe == tribe).ToList();
    }

    public List<PCCitizen> GetIdleCitizenOfTribes(List<PCCitizenTribe> tribes)
    {
      return IdleCitizens.Where(citizen => tribes.Contains(citizen.Tribe)).ToList();
    }

    /// <summary>
    /// With allowSick false, sick citizens are left out of the count; the same flag works this way
    /// in the other count methods.
    /// </summary>
    public int GetCitizenCount(bool allowSick = true)
    {
      return !allowSick ? Citizens.Count(c => !c.CitizenDiseaseManager.IsSick()) : Citizens.Count;
    }

    public int GetIdleCitizenCount(bool allowSick = true)
    {
      return !allowSick ? IdleCitizens.Count(c => !c.CitizenDiseaseManager.IsSick()) : IdleCitizens.Count;
    }

    public int GetCitizenOfTribeCount(PCCitizenTribe tribe, bool allowSick = true)
    {
      return !allowSick
        ? Citizens.Count(c => c.Tribe == tribe && !c.CitizenDiseaseManager.IsSick())
        : Citizens.Count(c => c.Tribe == tribe);
    }

    /// <summary>
    /// Counts the tribe in the simulated pool, which reflects moves made by CacheTransferData and
    /// not the real population; it needs a prepared TransferCache.
    /// </summary>
    public int GetCitizenOfTribeCountForSimulation(PCCitizenTribe tribe)
    {
      return CalculateTransferSimulationPool().Count(c => c.Tribe == tribe);
    }

    public int GetIdleCitizenOfTribeCount(PCCitizenTribe tribe, bool allowSick = true)
    {
      return !allowSick
        ? IdleCitizens.Count(c => c.Tribe == tribe && !c.CitizenDiseaseManager.IsSick())
        : IdleCitizens.Count(c => c.Tribe == tribe);
    }

    /// <summary>
    /// Removes the dead citizen, turns their traits off, refreshes the views, gives freed shelter
    /// space to homeless citizens and records -1 for the tribe under the death source.
    /// </summary>
    public void OnCitizenKilled(PCCitizen citizen)
    {
      Citizens.Remove(citizen);
      RefreshTraitsInCitizens(new List<PCCitizen>()
      {
        citizen
      }, false);
      RefreshCitizens();
      TryToAccommodateCitizensToBestShelters();
      CallClusterCitizenCountChangeEventInTelemetry(-1, citizen.Tribe,
        citizen.StatusManager.GetDeathSource());
    }

    /// <summary>
    /// Flattens every tribe queue into a HashSet, so a citizen queued more than once is counted
    /// once.
    /// </summary>
    public HashSet<PCCitizen> CalculateTransferSimulationPool()
    {
      return new HashSet<PCCitizen>(TransferCache.SelectMany(t => t.Value));
    }

    /// <summary>
    /// Builds per-tribe queues of healthy citizens in the order TransferCitizens picks them: idle
    /// first, then non-police workers, then police. The front of each queue is the next citizen a
    /// simulated transfer would move.
    /// </summary>
    public void PrepareTransferSimulation()
    {
      TransferCache = new Dictionary<PCCitizenTribe, LinkedList<PCCitizen>>();
      foreach (var citizen in IdleCitizens)
      {
        if (citizen.CitizenDiseaseManager.IsSick())
        {
          continue;
        }

        LinkedList<PCCitizen> citizensOfTribe;
        if (!TransferCache.TryGetValue(citizen.Tribe, out citizensOfTribe))
        {
          citizensOfTribe = new LinkedList<PCCitizen>();
          TransferCache.Add(citizen.Tribe, citizensOfTribe);
        }

        citizensOfTribe.AddLast(citizen);
      }

      foreach (var citizen in Citizens)
      {
        if (citizen.IsIdle() || citizen.IsPoliceman() || citizen.CitizenDiseaseManager.IsSick())
        {
          continue;
        }

        LinkedList<PCCitizen> citizensOfTribe;
        if (!TransferCache.TryGetValue(citizen.Tribe, out citizensOfTribe))
        {
          citizensOfTribe = new LinkedList<PCCitizen>();
          TransferCache.Add(citizen.Tribe, citizensOfTribe);
        }

        citizensOfTribe.AddLast(citizen);
      }

      foreach (var policeman in Citizens)
      {
        if (!policeman.IsPoliceman() || policeman.CitizenDiseaseManager.IsSick())
        {
          continue;
        }

        LinkedList<PCCitizen> citizensOfTribe;
        if (!TransferCache.TryGetValue(policeman.Tribe, out citizensOfTribe))
        {
          citizensOfTribe = new LinkedList<PCCitizen>();
          TransferCache.Add(policeman.Tribe, citizensOfTribe);
        }

        citizensOfTribe.AddLast(policeman);
      }
    }

    /// <summary>
    /// Drops the queues; the simulation methods need a fresh PrepareTransferSimulation before they
    /// are used again.
    /// </summary>
    public void ClearTransferSimulation()
    {
      TransferCache = null;
    }

    /// <summary>
    /// Simulates moving one citizen of a tribe: the front of this cluster's queue moves to the
    /// front of the target's queue, and both clusters recompute crime for the simulated
    /// populations. Both managers need prepared caches. An empty or missing source queue logs an
    /// error and changes nothing.
    /// </summary>
    public void CacheTransferData(PCCluster targetClaster, PCCitizenTribe citizenTribe)
    {
      LinkedList<PCCitizen> sourceQueue;
      if (!TransferCache.TryGetValue(citizenTribe, out sourceQueue) || sourceQueue.Count == 0)
      {
        Debug.LogError("There is no citizen in tribe: " + citizenTribe.name + " to transfer!");
        return;
      }

      LinkedList<PCCitizen> targetQueue;
      if (!targetClaster.ClusterCitizenManager.TransferCache.TryGetValue(citizenTribe, out targetQueue))
      {
        targetQueue = new LinkedList<PCCitizen>();
        targetClaster.ClusterCitizenManager.TransferCache.Add(citizenTribe, targetQueue);
      }

      targetQueue.AddFirst(sourceQueue.First.Value);
      sourceQueue.RemoveFirst();
      Cluster.ClusterCitizenManager.ClusterCrimeManager.RefreshCrime(false, true);
      targetClaster.ClusterCitizenManager.ClusterCrimeManager.RefreshCrime(false, true);
    }

    /// <summary>
    /// Recomputes crime only when the changed tribe has living members in this cluster.
    /// </summary>
    private void OnTribeUnrestChanged(PCCitizenTribe tribe, int value)
    {
      if (Tribes.Contains(tribe))
      {
        ClusterCrimeManager.RefreshCrime();
      }
    }

    /// <summary>
    /// Adds up every traveler in every building whose active function holds travelers, across all
    /// tribes.
    /// </summary>
    public int GetTravelersCount()
    {
      return Cluster.ClusterBuildingManager.BuildingInstances
        .Where(b => b.ActiveFunction as IPCBuildingFunctionModuleTravelersHolderProvider != null).Sum(h =>
          (h.ActiveFunction as IPCBuildingFunctionModuleTravelersHolderProvider).TravelersHolderModule
          .Travelers.Sum(t => t.Value.Count));
    }

    /// <summary>
    /// Citizens who are both homeless and idle are moved to the cluster ClusterManager rates best
    /// for accommodation. If there is none, they stay where they are.
    /// </summary>
    public void Dispose()
    {
      List<PCCitizen> citizensToChangeCluster = HomelessCitizens.Intersect(IdleCitizens).ToList();
      if (citizensToChangeCluster.Count <= 0)
      {
        return;
      }

      PCCluster bestClusterToAccommodate = ClusterManager.GetBestClusterToAccommodate();
      if (bestClusterToAccommodate)
      {
        TransferCitizens(bestClusterToAccommodate, citizensToChangeCluster);
      }
    }

    private void SetCitizenArrivalTelemetryEvent(IEnumerable<PCCitizen> citizens)
    {
      if (!TelemetryManager.HostIsInitialized)
      {
        return;
      }
      citizens.GroupBy(citizen => citizen.Tribe).ToList().ForEach(result =>
        CallClusterCitizenCountChangeEventInTelemetry(result.Count(), result.Key, "Arrival"));
    }

    /// <summary>
    /// Sends a per-tribe population event with counts read after the change. A zero change, or a
    /// telemetry host that is not initialized, sends nothing.
    /// </summary>
    public void CallClusterCitizenCountChangeEventInTelemetry(int changeValue, PCCitizenTribe tribe, string sourceName)
    {
      if (!TelemetryManager.HostIsInitialized || changeValue == 0)
      {
        return;
      }
      object value = new
      {
        daytime = TelemetryManager.Telemetry_Daytime,
        cluster_name = Cluster.GetClusterNameKeyId(),
        tribe = tribe.GetId(),
        sourceName = sourceName,
        change_value = changeValue,
        citizens_count = Citizens.Count,
        idle_citizens_count = IdleCitizens.Count,
        tick = TelemetryManager.CurrentTick
      };
      TelemetryManager.TrySetEvent("cluster_citizenscount_changed", value);
    }

    /// <summary>
    /// Same as the per-tribe event, but for the idle count, with no tribe or source.
    /// </summary>
    public void CallClusterIdleCountChangeEventInTelemetry(int changeValue)
    {
      if (!TelemetryManager.HostIsInitialized || changeValue == 0)
      {
        return;
      }
      object value = new
      {
        daytime = TelemetryManager.Telemetry_Daytime,
        cluster_name = Cluster.GetClusterNameKeyId(),
        change_value = changeValue,
        idle_citizens_count = IdleCitizens.Count,
        citizens_count = Citizens.Count,
        tick = TelemetryManager.CurrentTick
      };
      TelemetryManager.TrySetEvent("cluster_idlecitizenscount_changed", value);
    }

    /// <summary>
    /// The unrest subscription made in Initialize is removed only when the game controller allows
    /// OnDestroy logic and CitizenManager is still valid.
    /// </summary>
    public override void OnDestroy()
    {
      if (PCGameController.CanExecuteOnDestroyMethod(this) && CitizenManager)
      {
        CitizenManager.GetState().EventTribeUnrestChanged -= OnTribeUnrestChanged;
      }

      base.OnDestroy();
    }
  }
}
