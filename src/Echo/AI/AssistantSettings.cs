/*
 * Holds an assistant's setup, edited in the Inspector: instruction lines entered as text areas,
 * and the model name, which defaults to Model.GPT4o.
 */
using System.Collections.Generic;
using OpenAI.Models;
using UnityEngine;

namespace Echo.AI
{
    [CreateAssetMenu(fileName = "AssistantSettings", menuName = "Echo/AI/AssistantSettings")]
    public class AssistantSettings : ScriptableObject
    {
        [TextArea]
        public List<string>     instructions;
        public string           model = Model.GPT4o;
    }
}
