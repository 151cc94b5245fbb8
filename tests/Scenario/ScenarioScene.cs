using System;
using System.Collections.Generic;
using Echo.Example;
using Echo.Scenario;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Echo.Tests.Scenario
{
    /// <summary>
    /// Builds a scenario scene as Unity's loader leaves it (objects inactive while their serialized fields are set,
    /// then activated) and the scenario JSON the platform sends for it.
    /// </summary>
    internal class ScenarioScene
    {
        public readonly GameObject root = new GameObject("ScenarioScene");
        public readonly ScenarioPlayer player;
        public readonly List<JObject> interactables = new List<JObject>();
        public readonly List<JObject> scenarioInteractables = new List<JObject>();
        public readonly JArray relations = new JArray();

        /// <param name="appPlayer">The running app's scenario player, which then plays this scene; by default the scene has its own.</param>
        public ScenarioScene(ScenarioPlayer appPlayer = null)
        {
            root.SetActive(false);
            player = appPlayer ?? new GameObject("ScenarioPlayer").AddComponent<ScenarioPlayer>();
            if (appPlayer == null)
            {
                player.transform.SetParent(root.transform);
            }
        }

        /// <summary>
        /// Adds an interactable with one parameter component; <paramref name="fields"/> are the parameter's default
        /// fields, <paramref name="start"/> and <paramref name="end"/> its scenario values.
        /// </summary>
        public T AddInteractable<T>(string title, string parameterTitle, JObject fields, JToken start, JToken end, float duration = 0f)
            where T : ParameterComponentBase
        {
            string id = Guid.NewGuid().ToString("N");
            var go = new GameObject(title) { tag = InteractableComponent.TAG_NAME };
            go.transform.SetParent(root.transform);

            T parameter = go.AddComponent<T>();
            AppRoots.Set(parameter.GetBaseInstance(), "title", parameterTitle);

            InteractableComponent component = go.AddComponent<InteractableComponent>();
            AppRoots.Set(component.Instance, "_interactableIdentifier", id);
            AppRoots.Set(component.Instance, "_referenceId", title);
            AppRoots.Set(component.Instance, "_title", title);
            AppRoots.Set(component, "_parameterComponents", new ParameterComponentBase[] { parameter });

            fields["configurable"] = true;
            interactables.Add(Interactable(id, title, parameterTitle, fields));
            scenarioInteractables.Add(Interactable(id, title, parameterTitle, new JObject
            {
                ["startValue"] = start, ["endValue"] = end, ["duration"] = duration, ["delay"] = 0f, ["speed"] = 0f
            }));

            return parameter;
        }

        public static string IdOf(ParameterComponentBase parameter)
        {
            return parameter.GetComponent<InteractableComponent>().Instance.InteractableIdentifier;
        }

        public static JObject Condition(ParameterComponentBase parameter, string comparison, JToken value)
        {
            return new JObject
            {
                ["interactableTitle"] = parameter.name,
                ["interactableIdentifier"] = IdOf(parameter),
                ["parameterTitle"] = parameter.GetBaseInstance().Title,
                ["comparison"] = comparison,
                ["fieldValue"] = value
            };
        }

        public static JObject Action(ParameterComponentBase parameter, JToken newEndValue, float duration = 0f, float fallbackDuration = 0f)
        {
            return new JObject
            {
                ["interactableTitle"] = parameter.name,
                ["interactableIdentifier"] = IdOf(parameter),
                ["parameterTitle"] = parameter.GetBaseInstance().Title,
                ["progressType"] = (int)ParameterProgressType.ENDING_VALUE_WITH_DURATION,
                ["duration"] = duration,
                ["delay"] = 0f,
                ["speed"] = 0f,
                ["updatesDefaultBehaviour"] = false,
                ["fallbackDuration"] = fallbackDuration,
                ["newEndValue"] = newEndValue
            };
        }

        public void AddRelation(JToken conditions, params JObject[] actions)
        {
            relations.Add(new JObject
            {
                ["relationIdentifier"] = Guid.NewGuid().ToString("N"),
                ["ownerIdentifier"] = string.Empty,
                ["conditions"] = conditions,
                ["actions"] = new JArray(actions)
            });
        }

        /// <summary>
        /// The scenario list as the platform returns it: the content is a JSON string.
        /// </summary>
        public string ScenarioListJson()
        {
            var content = new JObject
            {
                ["meta"] = new JObject { ["title"] = "Test", ["interactionType"] = "interactable" },
                ["players"] = 1,
                ["interactables"] = new JArray(scenarioInteractables),
                ["aiCharacters"] = new JArray(),
                ["relations"] = relations
            };

            return new JArray(new JObject
            {
                ["scenarioIdentifier"] = "scenario-1",
                ["modelIdentifier"] = "model-1",
                ["lastUpdated"] = "2024-05-01T10:00:00",
                ["published"] = true,
                ["scenarioContent"] = content.ToString()
            }).ToString();
        }

        public string InteractableListJson()
        {
            var list = new JArray();
            foreach (JObject interactable in interactables)
            {
                list.Add(new JObject
                {
                    ["interactableIdentifier"] = interactable["interactableIdentifier"],
                    ["modelIdentifier"] = "model-1",
                    ["interactableContent"] = interactable["interactableContent"].ToString()
                });
            }

            return list.ToString();
        }

        /// <summary>
        /// Activates the scene, parses the JSON and loads the scenario into the player, ready to start.
        /// </summary>
        public void Load(ScenarioPlayMode playMode = ScenarioPlayMode.LOCAL)
        {
            root.SetActive(true);

            ScenarioData scenario = ScenarioJsonUtility.GetScenarioListFromJson(ScenarioListJson())[0];
            InteractableData[] data = ScenarioJsonUtility.GetInteractableListFromJson(InteractableListJson());

            player.CurrentPlayMode = playMode;
            player.Initialize(scenario, data, 1);
            player.SetLinkedScenarioInstance(0);
            player.LoadScenario();
        }

        private static JObject Interactable(string id, string title, string parameterTitle, JObject fields)
        {
            return new JObject
            {
                ["interactableIdentifier"] = id,
                ["modelIdentifier"] = "model-1",
                ["interactableContent"] = new JObject
                {
                    ["referenceId"] = title,
                    ["title"] = title,
                    ["imageFileName"] = title + ".png",
                    ["parameters"] = new JArray(new JObject { ["title"] = parameterTitle, ["fields"] = fields })
                }
            };
        }
    }
}
