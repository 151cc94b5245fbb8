using UnityEngine;
using UnityEngine.Events;


#if UNITY_EDITOR
using UnityEditor;
#endif

namespace Echo.Scenario.InputProviders
{
#if UNITY_EDITOR
    [CanEditMultipleObjects]
    [CustomEditor(typeof(HandleInputProvider), true)]
    public class HandleInputProviderEditor : Editor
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
                "_onMaxEvent",
                "_onMinEvent"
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

            if(GUILayout.Button("Minimum") && ((HandleInputProvider)target).onMinEvent != null)
            {
                ((HandleInputProvider)target).onMinEvent?.Invoke();
            }
            if(GUILayout.Button("Maximum") && ((HandleInputProvider)target).onMaxEvent != null)
            {
                ((HandleInputProvider)target).onMaxEvent?.Invoke();
            }
            
            EditorGUILayout.EndHorizontal();
        }
    }
#endif

    public abstract class HandleInputProvider : OverridableInputProvider<HandleState>
    {
        public UnityEvent onMinEvent;
        public UnityEvent onMaxEvent;

        public void InvokeOnMinEvent(ParameterInputSource inputSource = ParameterInputSource.PHYSICAL)
        {
            IsDrivenByPhysicalInteraction = inputSource == ParameterInputSource.PHYSICAL;

            onMinEvent?.Invoke();
        }
        public void InvokeOnMaxEvent(ParameterInputSource inputSource = ParameterInputSource.PHYSICAL)
        {
            IsDrivenByPhysicalInteraction = inputSource == ParameterInputSource.PHYSICAL;

            onMaxEvent?.Invoke();
        }
    }

}
