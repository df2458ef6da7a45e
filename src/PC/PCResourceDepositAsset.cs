/*
 * Declares the Unity asset types for resource deposits. Each deposit asset carries deposit data
 * plus effect prefabs for explosion, scavenging and regeneration, and the asset set ties deposit
 * assets to their sheet and row data types.
 */
using IXRANEX;
using UnityEngine;
using UnityEngine.Serialization;

namespace PC {
[CreateAssetMenu(menuName = "PC/ResourceDepositAsset", fileName = "PCResourceDepositAsset")]
public class PCResourceDepositAsset : IXRANEX.VMAsset<PCDataResourceDepositsTuple> {
  [SerializeField]
  public GameObject ResourceExplosionEffect { get; private set; }
  
  [SerializeField]
  public GameObject ResourceDuringScavengeEffect { get; private set; }
  
  [SerializeField]
  public GameObject ResourceRegenerationEffect { get; private set; }
}

[CreateAssetMenu(menuName = "PC/ResourceDepositAssetSet", fileName = "PCResourceDepositAssetSet")]
public class PCResourceDepositAssetSet : VMAssetSet<PCResourceDepositAsset, PCDataResourceDepositsSheet, PCDataResourceDepositsTuple>
{
  
}
}
