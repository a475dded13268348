/*
 * Event arguments carrying a sequence of states. The parameterless constructor leaves ACStates
 * null, the other stores the given sequence, and the public setter allows replacing it later.
 */
using System;
using System.Collections.Generic;

namespace Calbevia.ACMServer.Plugins {

    public sealed class ACMSStatesChangedEventArgs : EventArgs {
        public ACMSStatesChangedEventArgs() : base() { }

        public ACMSStatesChangedEventArgs(IEnumerable<ACMSState> acStates) {
            ACStates = acStates;
        }

        public IEnumerable<ACMSState> ACStates { get; set; }

    }

}
