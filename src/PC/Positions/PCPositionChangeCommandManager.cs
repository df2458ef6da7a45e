/*
 * Keeps a set of all registered position change commands and relays each command's start to its
 * own listeners. A command joins through Register, which its Initialize calls, and leaves through
 * Unregister, which its Dispose calls. While a command is registered, the manager's handler stays
 * attached to that command's EventStarted.
 */
using System;
using System.Collections.Generic;
using IXRANEX;

namespace PC.Positions
{
    public class PCPositionChangeCommandManager : VMSerializableScriptableObject
    {
        #region Variables and Properties

        public event Action<PCAbstractPositionChangeCommand> EventNonSerializedCommandStarted;

        public HashSet<PCAbstractPositionChangeCommand> PositionChangeCommands = new HashSet<PCAbstractPositionChangeCommand>();

        #endregion

        #region Destroy

        public override void OnDestroy()
        {
            base.OnDestroy();

            this.EventNonSerializedCommandStarted = null;
            this.PositionChangeCommands?.Clear();
            this.PositionChangeCommands = null;
        }
        #endregion

        public void RegisterChangePositionCommand(PCAbstractPositionChangeCommand command)
        {
            command.EventStarted += this.OnCommandStarted;
            this.PositionChangeCommands.Add(command);
        }

        public void UnregisterChangePositionCommand(PCAbstractPositionChangeCommand command)
        {
            command.EventStarted -= this.OnCommandStarted;
            this.PositionChangeCommands.Remove(command);
        }

        /// <summary>
        /// The command's Start raises this only after the order's start check has passed. Listeners
        /// therefore see only commands that began moving or that completed at once on a zero-length
        /// path.
        /// </summary>
        private void OnCommandStarted(PCAbstractPositionChangeCommand command)
        {
            this.EventNonSerializedCommandStarted?.Invoke(command);
        }
    }
}
