using UnityEngine;
using UnityEngine.Events;

#if UNITY_EDITOR
using UnityEditor;
#endif

namespace Echo.Scenario.InputProviders
{


#if UNITY_EDITOR
    [CanEditMultipleObjects]
    [CustomEditor(typeof(ButtonInputProvider), true)]
    public class ButtonInputProviderEditor : Editor
    {
        public override void OnInspectorGUI()
        {
            if (target == null)
            {
                return;
            }

            serializedObject.Update();

            // Draw all other properties using the default method
            DrawPropertiesExcluding(
                serializedObject,
                "m_Script",
                "onPressEvent",
                "onHoldEvent",
                "onReleaseEvent"
            );
            
            if (Application.isPlaying)
            {
                DrawRuntimeControlButtons();
            }

            serializedObject.ApplyModifiedProperties();
        }

        private void DrawRuntimeControlButtons()
        {

            EditorGUILayout.BeginHorizontal();


            if (GUILayout.Button("Press"))
            {
                ((ButtonInputProvider)target).InvokePressEvent();
            }
            if (GUILayout.Button("Hold"))
            {
                ((ButtonInputProvider)target).InvokeHeldEvent();
            }
            if (GUILayout.Button("Release"))
            {
                ((ButtonInputProvider)target).InvokeReleaseEvent();
            }

            EditorGUILayout.EndHorizontal();
        }
    }
#endif

    public abstract class ButtonInputProvider : OverridableInputProvider<ButtonState>
    {
        [Header("Events")]
        [SerializeField]
        UnityEvent onPressEvent;

        [SerializeField]
        UnityEvent onHoldEvent;

        [SerializeField]
        UnityEvent onReleaseEvent;



        public     ButtonState             CurrentState { get; private set; }
        ButtonInputPriorityGroup           _priorityGroup;



        public void AddToPriorityGroup(ButtonInputPriorityGroup priorityGroup)
        {
            _priorityGroup = priorityGroup;
        }


        public void AddPressListener(UnityAction action)
        {
            onPressEvent.AddListener(action);
        }
        public void AddHoldListener(UnityAction action)
        {
            onHoldEvent.AddListener(action);
        }
        public void AddReleaseListener(UnityAction action)
        {
            onReleaseEvent.AddListener(action);
        }
        public void RemovePressListener(UnityAction action)
        {
            onPressEvent.RemoveListener(action);
        }
        public void RemoveHoldListener(UnityAction action)
        {
            onHoldEvent.RemoveListener(action);
        }
        public void RemoveReleaseListener(UnityAction action)
        {
            onReleaseEvent.RemoveListener(action);
        }


        public override void OverrideState(ButtonState newValue)
        {
            CurrentState = newValue;
        }


        public void InvokePressEvent(ParameterInputSource inputSource = ParameterInputSource.PHYSICAL)
        {
            // If this button has a priority group assigned to it
            // and it doesn't have priority, the event cannot be fired.
            if (_priorityGroup != null && !_priorityGroup.HasPriority(this))
            {
                return;
            }

            IsDrivenByPhysicalInteraction = inputSource == ParameterInputSource.PHYSICAL;

            CurrentState = ButtonState.Pressed;
            onPressEvent.Invoke();
        }
        public void InvokeHeldEvent(ParameterInputSource inputSource = ParameterInputSource.PHYSICAL)
        {
            // If this button has a priority group assigned to it
            // and it doesn't have priority, the event cannot be fired.
            if (_priorityGroup != null && !_priorityGroup.HasPriority(this))
            {
                return;
            }

            IsDrivenByPhysicalInteraction = inputSource == ParameterInputSource.PHYSICAL;

            CurrentState = ButtonState.Held;
            onHoldEvent.Invoke();
        }
        public void InvokeReleaseEvent(ParameterInputSource inputSource = ParameterInputSource.PHYSICAL)
        {
            // If this button has a priority group assigned to it
            // and it doesn't have priority, the event cannot be fired.
            if (_priorityGroup != null && !_priorityGroup.HasPriority(this))
            {
                return;
            }

            IsDrivenByPhysicalInteraction = inputSource == ParameterInputSource.PHYSICAL;

            CurrentState = ButtonState.Released;
            onReleaseEvent.Invoke();
        }
    }

} 
