using System;

namespace Echo.Scenario
{
    /// <summary>
    /// Defines what has occurred to a parameter value in a particular frame.
    /// Sent to OnParameterChanged(ParameterInfo, ParameterStateChange, IParameterValue) as a parameter.
    /// </summary>
    public struct ParameterStateChange
    {
        /// <summary>
        /// The actor number of the player who wants to change a value.
        /// </summary>
        public int controllerActorNumber;

        /// <summary>
        /// The actor number of the parameter to which the change will be applied.
        /// </summary>
        public int ownerActorNumber;

        /// <summary>
        /// The type of state change that is being applied.
        /// </summary>
        public ChangeType changeType;

        /// <summary>
        /// Returns true if the change was triggered from user input, false if it was triggered by another controller (e.g. network).
        /// </summary>
        public bool IsMine
        {
            get
            {
                // The IsEmpty check is needed because an empty change has both numbers at -1,
                // which would otherwise compare equal and count as mine.
                return !this.IsEmpty && ownerActorNumber == controllerActorNumber;
            }
        }
        
        /// <summary>
        /// Returns true if the change was triggered from the editor sidebar.
        /// </summary>
        public bool IsEditorChange
        {
            get
            {
                // An owner of -2 is the marker set by Editor(). Such changes are not IsMine unless
                // the controller is also -2.
                return ownerActorNumber == -2;
            }
        }

        /// <summary>
        /// Returns true if this instance of <see cref="ParameterStateChange"/> is empty.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                // Both fields at -1 is the empty marker produced by Empty(). A real change with
                // both numbers at -1 would be indistinguishable from it.
                return controllerActorNumber == -1
                    && ownerActorNumber == -1;
            }
        }

        // this signature is only used to construct empty instances
        private ParameterStateChange(int controllerActorNumber, ChangeType changeType) : this(controllerActorNumber, controllerActorNumber, changeType) { }

        public ParameterStateChange(int controllerActorNumber, int ownerActorNumber, ChangeType changeType) {
            this.controllerActorNumber = controllerActorNumber;
            this.ownerActorNumber = ownerActorNumber;
            this.changeType = changeType;
        }
        
        /// <summary>
        /// Returns a new instance of <see cref="ParameterStateChange"/> that has no value.
        /// </summary>
        public static ParameterStateChange Empty()
        {
            // The private constructor copies -1 into both fields. USER_VALUE has no effect on
            // emptiness.
            return new ParameterStateChange(-1, ChangeType.USER_VALUE);
        }

        /// <summary>
        /// Returns a new instance of <see cref="ParameterStateChange"/> from the editor.
        /// </summary>
        public static ParameterStateChange Editor(int controllerActorNumber)
        {
            // The controller stays real while the owner becomes the -2 editor marker.
            return new ParameterStateChange(controllerActorNumber, -2, ChangeType.USER_VALUE);
        }

        /// <summary>
        /// Owner and change type come from the value, and only the controller comes from the
        /// caller. IsMine is therefore true when this controller owns the value.
        /// </summary>
        public static ParameterStateChange Value<T>(int controllerActorNumber, IParameterValue<T> value)
        {
            return new ParameterStateChange(
                controllerActorNumber: controllerActorNumber,
                ownerActorNumber: value.ownerActorNumber,
                changeType: value.type
                );
        }
        
        public override string ToString()
        {
            return $"Controller Actor Number: {this.controllerActorNumber}, " 
                + $"Owner Actor Number: {this.ownerActorNumber}, " 
                + $"Change Type: {this.changeType}";
        }
    }
}
