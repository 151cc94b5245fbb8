/*
 * Decides whether a requested move of one device parameter is constrained, given where the other
 * parameters currently sit. Each class takes two InteractableInstance objects, caches their float
 * parameters by title, and overrides IsConstrained. It defers first to the base check, then
 * switches on the title of the parameter being moved (_instance) to a rule that reads the
 * requested end value from _actionData.newEndValue. A rule returns true to constrain the move, and
 * any title or target value it does not list returns false. The numbered classes share this shape
 * and differ in which titles and target values they guard.
 */
using Newtonsoft.Json.Linq;

using Echo.Scenario;



namespace Echo.Shared.ThirdParty.Canon
{
    /// <summary>
    /// Guards four titles and reads more parameters than the later classes: the biplane arm and
    /// pivot and the core-plus column. Besides current values, it also consults completion history
    /// through CountCompletedValues and HasCompletedValue.
    /// </summary>
    public class BiplaneAutoPosition71 : AutoPosition
    {
        /// <summary>
        /// Filled in the constructor with an as cast, so a field is null when its title is missing
        /// or is not a FloatInstance, and the first rule that reads currentValue from it then
        /// throws.
        /// </summary>
        private readonly FloatInstance _biplaneLongitudinal;
        private readonly FloatInstance _biplaneArm;

        private readonly FloatInstance _corePlusPivot;
        private readonly FloatInstance _corePlusBase;

        private readonly FloatInstance _biplanePivot;
        private readonly FloatInstance _corePlusColumn;

        public override bool IsConstrained
        {
            get
            {
                // A base constraint always wins; the title rules below can only add constrained
                // cases, never lift one the base reports.
                if (base.IsConstrained)
                    return true;

                if (CheckConstraintsForParameterInstance())
                    return true;

                return false;
            }
        }

        /// <summary>
        /// Wrapped as JValue because these are the values handed to the completion helpers: zero is
        /// checked against the column and arm history, 75 against the longitudinal history.
        /// </summary>
        private readonly JValue _zeroFloatValue = new JValue(0f);
        private readonly JValue _targetBiplaneLongitudinalValue = new JValue(75f);

        /// <summary>
        /// corePlus supplies base, pivot and column rotation; biplane supplies longitudinal
        /// position, arm and pivot rotation. Both pivots are looked up under the same title, Pivot
        /// Rotation.
        /// </summary>
        public BiplaneAutoPosition71(InteractableInstance corePlus, InteractableInstance biplane)
        {
            _biplaneLongitudinal = biplane.GetParameter("Base Longitudinal Position") as FloatInstance;
            _biplaneArm = biplane.GetParameter("Arm Rotation") as FloatInstance;
            _biplanePivot = biplane.GetParameter("Pivot Rotation") as FloatInstance;

            _corePlusBase = corePlus.GetParameter("Base Rotation") as FloatInstance;
            _corePlusPivot = corePlus.GetParameter("Pivot Rotation") as FloatInstance;
            _corePlusColumn = corePlus.GetParameter("Column Rotation") as FloatInstance;
        }

        private bool CheckConstraintsForParameterInstance()
        {
            // Dispatch uses the title alone, so a parameter from either device carrying one of
            // these titles is routed here; unlisted titles leave the move unconstrained.
            switch (_instance.Title)
            {
                case "Base Longitudinal Position":
                    return EvaluateBaseLongitudinalPosition();

                case "Pivot Rotation":
                    return EvaluatePivotRotation();

                case "Arm Rotation":
                    return EvaluateArmRotation();      
                    
                case "Column Rotation":
                    return EvaluateColumnRotation();     
                                    
                default:
                    return false;
            }
        }
        /// <summary>
        /// Column to -90 is allowed only while the biplane longitudinal position is exactly 75.
        /// Column to 0 with the longitudinal at 75 is allowed only when the arm sits at 90; for
        /// example, arm 90 gives false and arm 0 gives true.
        /// </summary>
        private bool EvaluateColumnRotation()
        {
            float biplaneLongitudinalValue = _biplaneLongitudinal.currentValue;
            float biplaneArmValue = _biplaneArm.currentValue;

            // The target is compared by exact float equality, so a request such as 89.9 matches no
            // case and falls through to false (unconstrained).
            float targetValue = JValueUtility.FloatValue(_actionData.newEndValue);

            switch (targetValue)
            {
                case -90f:
                    return (biplaneLongitudinalValue != 75f) ? true : false;

                case 0f:
                    if (biplaneLongitudinalValue == 75f)
                        return (biplaneArmValue == 90f) ? false : true;

                    // With the longitudinal away from 75, a return to 0 is constrained only when
                    // CountCompletedValues reports exactly 1 for the column at zero and the
                    // longitudinal has not completed 75. A count of 0 or 2, or a completed 75,
                    // leaves it free.
                    if (CountCompletedValues(_corePlusColumn, _zeroFloatValue) == 1 && HasCompletedValue(_biplaneLongitudinal, _targetBiplaneLongitudinalValue) == false)
                        return true;

                    return false;
            }

            return false;
        }
        /// <summary>
        /// Mirrors EvaluateColumnRotation for the arm. A move to 90 needs the longitudinal at
        /// exactly 75, and a move to 0 with the longitudinal at 75 needs the biplane pivot at 180.
        /// </summary>
        private bool EvaluateArmRotation()
        {
            float biplaneLongitudinalValue = _biplaneLongitudinal.currentValue;
            float biplanePivotValue = _biplanePivot.currentValue;

            float targetValue = JValueUtility.FloatValue(_actionData.newEndValue);

            switch(targetValue)
            {
                case 0f:
                    if (biplaneLongitudinalValue == 75f)
                        return (biplanePivotValue == 180f) ? false : true;

                    // Same history test as the column rule, applied to the arm's own completed
                    // zero values.
                    if (CountCompletedValues(_biplaneArm, _zeroFloatValue) == 1 && HasCompletedValue(_biplaneLongitudinal, _targetBiplaneLongitudinalValue) == false)
                        return true;

                    return false;

                case 90f:
                    return (biplaneLongitudinalValue != 75f) ? true : false;
            }

            return false;
        }
        /// <summary>
        /// A move to 75 is constrained while the biplane pivot is at 180. From a negative position
        /// it is also constrained unless both core-plus base and pivot are at 0. A move to 0 is
        /// allowed only while the pivot is at 180.
        /// </summary>
        private bool EvaluateBaseLongitudinalPosition()
        {
            float corePlusBaseValue = _corePlusBase.currentValue;
            float corePlusPivotValue = _corePlusPivot.currentValue;   
            
            float biplaneLongitudinalValue = _biplaneLongitudinal.currentValue;
            float biplanePivotValue = _biplanePivot.currentValue;

            float targetValue = JValueUtility.FloatValue(_actionData.newEndValue);

            switch (targetValue)
            {
                case 75f:
                    // The pivot test runs first, so at pivot 180 the move to 75 is constrained
                    // whatever the core-plus angles are.
                    if (biplanePivotValue == 180f)
                        return true;

                    // A current position of 0 or more skips the core-plus test. For example: pivot
                    // 0, longitudinal -200, base 0, pivot 0 gives false; base 90 gives true;
                    // longitudinal 10 gives false.
                    if (biplaneLongitudinalValue < 0f)
                    {
                        if (corePlusBaseValue == 0f && corePlusPivotValue == 0f)
                            return false;

                        return true;
                    }

                    return false;

                case 0f:
                    return (biplanePivotValue == 180f) ? false : true;
            }

            return false;
        }
        /// <summary>
        /// The reference comparison restricts this rule to the biplane pivot, because the core-plus
        /// pivot shares the same title and would otherwise be routed here too. A move to 180 needs
        /// the longitudinal at exactly 75; any other target is free.
        /// </summary>
        private bool EvaluatePivotRotation()
        {
            float biplaneLongitudinalValue = _biplaneLongitudinal.currentValue;
            float targetValue = JValueUtility.FloatValue(_actionData.newEndValue);

            if (_instance == _biplanePivot && targetValue == 180f && biplaneLongitudinalValue != 75f)
                return true;

            return false;
        }
    }

    /// <summary>
    /// Guards only longitudinal position and base rotation, with -200 as the longitudinal stop
    /// instead of 75.
    /// </summary>
    public class BiplaneAutoPosition73 : AutoPosition
    {
        private readonly FloatInstance _biplaneLongitudinal;
        private readonly FloatInstance _corePlusBase;
        private readonly FloatInstance _corePlusPivot;

        public override bool IsConstrained
        {
            get
            {
                if (base.IsConstrained)
                    return true;

                if (CheckConstraintsForParameterInstance())
                    return true;

                return false;
            }
        }

        /// <summary>
        /// The core-plus base and pivot are read only by the -200 rule; the longitudinal is read by
        /// the base rotation rule.
        /// </summary>
        public BiplaneAutoPosition73(InteractableInstance corePlus, InteractableInstance biplane)
        {
            _biplaneLongitudinal = biplane.GetParameter("Base Longitudinal Position") as FloatInstance;
            _corePlusBase = corePlus.GetParameter("Base Rotation") as FloatInstance;
            _corePlusPivot = corePlus.GetParameter("Pivot Rotation") as FloatInstance;
        }

        private bool CheckConstraintsForParameterInstance()
        {
            // Titles such as Pivot Rotation or Column Rotation are not listed, so moving them is
            // constrained only by the base check.
            switch (_instance.Title)
            {
                case "Base Longitudinal Position":
                    return EvaluateBaseLongitudinalPosition();

                case "Base Rotation":
                    return EvaluateBaseRotation();

                default:
                    return false;
            }
        }
        /// <summary>
        /// A move to -200 needs core-plus base and pivot both at exactly 0. For example, base 0 and
        /// pivot 15 gives true, while base 0 and pivot 0 gives false; every other target is free.
        /// </summary>
        private bool EvaluateBaseLongitudinalPosition()
        {
            float corePlusBaseValue = _corePlusBase.currentValue;
            float corePlusPivotValue = _corePlusPivot.currentValue;

            float targetValue = JValueUtility.FloatValue(_actionData.newEndValue);

            switch (targetValue)
            {
                case -200f:
                    if (corePlusBaseValue == 0f && corePlusPivotValue == 0f)
                        return false;

                    return true;
            }

            return false;
        }
        /// <summary>
        /// Base rotation to 90 is allowed only while the longitudinal sits at -200, and back to 0
        /// only while it does not. So at -200 the base can swing out but cannot return until the
        /// longitudinal has moved away.
        /// </summary>
        private bool EvaluateBaseRotation()
        {
            float biplaneLongitudinalValue = _biplaneLongitudinal.currentValue;
            float targetValue = JValueUtility.FloatValue(_actionData.newEndValue);

            switch (targetValue)
            {
                case 90f:
                    return (biplaneLongitudinalValue == -200f) ? false : true;

                case 0f:
                    return (biplaneLongitudinalValue == -200f) ? true : false;
            }

            return false;
        }
    }
    /// <summary>
    /// Same rules as BiplaneAutoPosition73, except that the guarded base rotation target is -90.
    /// </summary>
    public class BiplaneAutoPosition74 : AutoPosition
    {
        private readonly FloatInstance _biplaneLongitudinal;
        private readonly FloatInstance _corePlusBase;
        private readonly FloatInstance _corePlusPivot;

        public override bool IsConstrained
        {
            get
            {
                if (base.IsConstrained)
                    return true;

                if (CheckConstraintsForParameterInstance())
                    return true;

                return false;
            }
        }

        public BiplaneAutoPosition74(InteractableInstance corePlus, InteractableInstance biplane)
        {
            _biplaneLongitudinal = biplane.GetParameter("Base Longitudinal Position") as FloatInstance;
            _corePlusBase = corePlus.GetParameter("Base Rotation") as FloatInstance;
            _corePlusPivot = corePlus.GetParameter("Pivot Rotation") as FloatInstance;
        }

        private bool CheckConstraintsForParameterInstance()
        {
            switch (_instance.Title)
            {
                case "Base Longitudinal Position":
                    return EvaluateBaseLongitudinalPosition();

                case "Base Rotation":
                    return EvaluateBaseRotation();

                default:
                    return false;
            }
        }
        private bool EvaluateBaseLongitudinalPosition()
        {
            float corePlusBaseValue = _corePlusBase.currentValue;
            float corePlusPivotValue = _corePlusPivot.currentValue;

            float targetValue = JValueUtility.FloatValue(_actionData.newEndValue);

            switch (targetValue)
            {
                case -200f:
                    if (corePlusBaseValue == 0f && corePlusPivotValue == 0f)
                        return false;

                    return true;
            }

            return false;
        }
        private bool EvaluateBaseRotation()
        {
            float biplaneLongitudinalValue = _biplaneLongitudinal.currentValue;
            float targetValue = JValueUtility.FloatValue(_actionData.newEndValue);

            switch (targetValue)
            {
                // Only this target differs from BiplaneAutoPosition73. The 0 case keeps the same
                // dependence on the longitudinal being at -200.
                case -90f:
                    return (biplaneLongitudinalValue == -200f) ? false : true;

                case 0f:
                    return (biplaneLongitudinalValue == -200f) ? true : false;
            }

            return false;
        }
    }
    /// <summary>
    /// Same longitudinal and base rules as BiplaneAutoPosition73, with base target 125, plus a
    /// column rule that depends on the core-plus base instead of the longitudinal.
    /// </summary>
    public class BiplaneAutoPosition75 : AutoPosition
    {
        private readonly FloatInstance _biplaneLongitudinal;
        private readonly FloatInstance _corePlusBase;
        private readonly FloatInstance _corePlusPivot;

        public override bool IsConstrained
        {
            get
            {
                if (base.IsConstrained)
                    return true;

                if (CheckConstraintsForParameterInstance())
                    return true;

                return false;
            }
        }

        public BiplaneAutoPosition75(InteractableInstance corePlus, InteractableInstance biplane)
        {
            _biplaneLongitudinal = biplane.GetParameter("Base Longitudinal Position") as FloatInstance;
            _corePlusBase = corePlus.GetParameter("Base Rotation") as FloatInstance;
            _corePlusPivot = corePlus.GetParameter("Pivot Rotation") as FloatInstance;
        }

        private bool CheckConstraintsForParameterInstance()
        {
            switch (_instance.Title)
            {
                case "Base Longitudinal Position":
                    return EvaluateBaseLongitudinalPosition();

                case "Base Rotation":
                    return EvaluateBaseRotation();

                // Column Rotation is resolved through _instance and the cached base value only;
                // this class keeps no field for the column itself.
                case "Column Rotation":
                    return EvaluateColumnRotation();

                default:
                    return false;
            }
        }
        private bool EvaluateBaseLongitudinalPosition()
        {
            float corePlusBaseValue = _corePlusBase.currentValue;
            float corePlusPivotValue = _corePlusPivot.currentValue;

            float targetValue = JValueUtility.FloatValue(_actionData.newEndValue);

            switch (targetValue)
            {
                case -200f:
                    if (corePlusBaseValue == 0f && corePlusPivotValue == 0f)
                        return false;

                    return true;
            }

            return false;
        }
        private bool EvaluateBaseRotation()
        {
            float biplaneLongitudinalValue = _biplaneLongitudinal.currentValue;
            float targetValue = JValueUtility.FloatValue(_actionData.newEndValue);

            switch (targetValue)
            {
                case 125f:
                    return (biplaneLongitudinalValue == -200f) ? false : true;

                case 0f:
                    return (biplaneLongitudinalValue == -200f) ? true : false;
            }

            return false;
        }
        /// <summary>
        /// Column to -70 needs the core-plus base at exactly 125, and column back to 0 is allowed
        /// only once the base has left 125. For example, base 125 allows -70 and constrains 0; base
        /// 0 does the reverse.
        /// </summary>
        private bool EvaluateColumnRotation()
        {
            float corePlusBaseValue = _corePlusBase.currentValue;
            float targetValue = JValueUtility.FloatValue(_actionData.newEndValue);

            switch (targetValue)
            {
                case -70f:
                    return (corePlusBaseValue == 125f) ? false : true;

                case 0f:
                    return (corePlusBaseValue == 125f) ? true : false;
            }

            return false;
        }
    }
    /// <summary>
    /// Replaces the exact-value base rule with an open interval: while the longitudinal lies
    /// strictly between -160 and 0, base and pivot rotation cannot be moved to 0.
    /// </summary>
    public class BiplaneAutoPosition76 : AutoPosition
    {
        private readonly FloatInstance _biplaneLongitudinal;
        private readonly FloatInstance _corePlusBase;
        private readonly FloatInstance _corePlusPivot;

        public override bool IsConstrained
        {
            get
            {
                if (base.IsConstrained)
                    return true;

                if (CheckConstraintsForParameterInstance())
                    return true;

                return false;
            }
        }

        public BiplaneAutoPosition76(InteractableInstance corePlus, InteractableInstance biplane)
        {
            _biplaneLongitudinal = biplane.GetParameter("Base Longitudinal Position") as FloatInstance;
            _corePlusBase = corePlus.GetParameter("Base Rotation") as FloatInstance;
            _corePlusPivot = corePlus.GetParameter("Pivot Rotation") as FloatInstance;
        }

        private bool CheckConstraintsForParameterInstance()
        {
            switch (_instance.Title)
            {
                case "Base Longitudinal Position":
                    return EvaluateBaseLongitudinalPosition();

                case "Base Rotation":
                    return EvaluateBaseRotation();

                case "Pivot Rotation":
                    return EvaluatePivotRotation();

                default:
                    return false;
            }
        }
        private bool EvaluateBaseLongitudinalPosition()
        {
            float corePlusBaseValue = _corePlusBase.currentValue;
            float corePlusPivotValue = _corePlusPivot.currentValue;

            float targetValue = JValueUtility.FloatValue(_actionData.newEndValue);

            switch (targetValue)
            {
                case -200f:
                    if (corePlusBaseValue == 0f && corePlusPivotValue == 0f)
                        return false;

                    return true;
            }

            return false;
        }
        private bool EvaluateBaseRotation()
        {
            float biplaneLongitudinalValue = _biplaneLongitudinal.currentValue;

            float targetValue = JValueUtility.FloatValue(_actionData.newEndValue);

            switch (targetValue)
            {
                case 0f:
                    // Both bounds are exclusive, so -160, 0 and -200 all allow the move. For
                    // example, -100 gives true and -160 gives false; targets other than 0 are
                    // never constrained here.
                    if (biplaneLongitudinalValue > -160f && biplaneLongitudinalValue < 0)
                        return true;

                    return false;
            }

            return false;
        }
        /// <summary>
        /// There is no reference check, so any parameter titled Pivot Rotation, from either device,
        /// is held to this interval rule.
        /// </summary>
        private bool EvaluatePivotRotation()
        {
            float biplaneLongitudinalValue = _biplaneLongitudinal.currentValue;
            float targetValue = JValueUtility.FloatValue(_actionData.newEndValue);

            return (targetValue == 0f && biplaneLongitudinalValue > -160f && biplaneLongitudinalValue < 0) ? true : false;
        }
    }
    /// <summary>
    /// Combines the rules of BiplaneAutoPosition76 with a column rule that also consults the
    /// column's completion history.
    /// </summary>
    public class BiplaneAutoPosition77 : AutoPosition
    {
        private readonly FloatInstance _biplaneLongitudinal;
        private readonly FloatInstance _corePlusBase;
        private readonly FloatInstance _corePlusPivot;
        private readonly FloatInstance _corePlusColumn;

        public override bool IsConstrained
        {
            get
            {
                if (base.IsConstrained)
                    return true;

                if (CheckConstraintsForParameterInstance())
                    return true;

                return false;
            }
        }

        /// <summary>
        /// Handed to HasCompletedValue to ask whether the column has previously completed a move to
        /// -90.
        /// </summary>
        private readonly JValue _targetCorePlusColumnValue = new JValue(-90f);

        public BiplaneAutoPosition77(InteractableInstance corePlus, InteractableInstance biplane)
        {
            _biplaneLongitudinal = biplane.GetParameter("Base Longitudinal Position") as FloatInstance;
            _corePlusBase = corePlus.GetParameter("Base Rotation") as FloatInstance;
            _corePlusPivot = corePlus.GetParameter("Pivot Rotation") as FloatInstance;
            _corePlusColumn = corePlus.GetParameter("Column Rotation") as FloatInstance;
        }

        private bool CheckConstraintsForParameterInstance()
        {
            switch (_instance.Title)
            {
                case "Base Longitudinal Position":
                    return EvaluateBaseLongitudinalPosition();

                case "Base Rotation":
                    return EvaluateBaseRotation();

                case "Pivot Rotation":
                    return EvaluatePivotRotation();

                case "Column Rotation":
                    return EvaluateColumnRotation();

                default:
                    return false;
            }
        }
        private bool EvaluateBaseLongitudinalPosition()
        {
            float corePlusBaseValue = _corePlusBase.currentValue;
            float corePlusPivotValue = _corePlusPivot.currentValue;

            float targetValue = JValueUtility.FloatValue(_actionData.newEndValue);

            switch (targetValue)
            {
                case -200f:
                    if (corePlusBaseValue == 0f && corePlusPivotValue == 0f)
                        return false;

                    return true;
            }

            return false;
        }
        private bool EvaluateBaseRotation()
        {
            float biplaneLongitudinalValue = _biplaneLongitudinal.currentValue;

            float targetValue = JValueUtility.FloatValue(_actionData.newEndValue);

            switch (targetValue)
            {
                case 0f:
                    if (biplaneLongitudinalValue > -160f && biplaneLongitudinalValue < 0)
                        return true;

                    return false;
            }

            return false;
        }
        private bool EvaluatePivotRotation()
        {
            float biplaneLongitudinalValue = _biplaneLongitudinal.currentValue;
            float targetValue = JValueUtility.FloatValue(_actionData.newEndValue);

            return (targetValue == 0f && biplaneLongitudinalValue > -160f && biplaneLongitudinalValue < 0) ? true : false;
        }
        /// <summary>
        /// Column to -90 needs the longitudinal at exactly -200. Column back to 0 is constrained if
        /// the column has completed -90 before, or sits at -90 now. Otherwise it is constrained
        /// while the longitudinal lies strictly between -160 and 0.
        /// </summary>
        private bool EvaluateColumnRotation()
        {
            float biplaneLongitudinalValue = _biplaneLongitudinal.currentValue;
            float corePlusColumnValue = _corePlusColumn.currentValue;

            float targetValue = JValueUtility.FloatValue(_actionData.newEndValue);

            switch (targetValue)
            {
                case -90f:
                    return (biplaneLongitudinalValue == -200f) ? false : true;

                case 0f:
                    if (HasCompletedValue(_corePlusColumn, _targetCorePlusColumnValue) == true)
                        return true;

                    // Either the recorded completion or the current value alone is enough to
                    // constrain the return. For example, column -90 with longitudinal -200 gives
                    // true even with no history.
                    if (corePlusColumnValue == -90f)
                        return true;

                    return (biplaneLongitudinalValue > -160f && biplaneLongitudinalValue < 0) ? true : false;
            }

            return false;
        }
    }
}
