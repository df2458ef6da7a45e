/*
 * Relays status messages to whoever listens on NewMessageRequested. Callers either pass a ready
 * status collection, or a message id that becomes a status with empty default text and is added to
 * a given or new collection. The event is cleared at subsystem registration so handlers from an
 * earlier play session do not stay attached.
 */
using System;
using PC.TerrainGrid;
using UnityEngine;
using IXRANEX;

namespace PC
{
    public static class PCScreenInfo
    {
        public static event Action<PCTerrainGridSelectionStatusCollection> NewMessageRequested;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStaticFieldsOnGameStart()
        {
            NewMessageRequested = null;
        }
        
        public static void RequestMessageWithStatusCollection(PCTerrainGridSelectionStatusCollection statusCollection)
        {
            // With no subscribers the request is dropped silently.
            NewMessageRequested?.Invoke(statusCollection);
        }

        public static void RequestMessageWithIdOrAddToCollection(
            PCTerrainGridSelectionStatusCollection collection, string messageId, 
            PCTerrainGridSelectionStatus.StatusType statusType = PCTerrainGridSelectionStatus.StatusType.Other, bool requestMessage = false)
        {
            // The status is built with an empty text, so its displayed text depends on what
            // handles the message id.
            var statusWithDefaultMessage = new PCTerrainGridSelectionStatus(messageId, "",statusType);
            // Without a collection a new one is created to carry just this status; an existing
            // collection is extended instead of replaced.
            if (collection!=null)
            {
                collection.AddNewStatusIfNotPresent(statusWithDefaultMessage);
            }
            else
            {
                collection = new PCTerrainGridSelectionStatusCollection();
                collection.AddNewStatusIfNotPresent(statusWithDefaultMessage);
            }

            // Sending happens when requested or when the collection's AutoRefresh flag is set; a
            // collection made here has it set.
            if (requestMessage || collection.AutoRefresh)
            {
                RequestMessageWithStatusCollection(collection);
            }   
        }
    }
}
