/*
 * Provides lookups over arrays of ModelData: the model a scenario points to, the distinct models
 * of many scenarios, the base model that lists a given variant, a model's spectator location with
 * a fallback, and the first ModelComponent in the scene. Every search is linear and matches models
 * by string equality of modelIdentifier.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Pool;

namespace Echo.Scenario
{
    public static class ModelUtility
    {
        /// <summary>
        /// Returns the first model whose identifier equals the scenario's, or default when none
        /// matches. FindModelsOfScenarios filters that default out through IsValid.
        /// </summary>
        public static ModelData FindModelOfScenario(ModelData[] models, ScenarioData scenario)
        {
            for (var i = 0; i < models.Length; i++)
            {
                if (models[i].modelIdentifier == scenario.modelIdentifier)
                {
                    return models[i];
                }
            }


            return default;
        }

        /// <summary>
        /// The pooled HashSet keeps a model once even when several scenarios share it, and IsValid
        /// skips scenarios with no matching model. The set goes back to the pool when the method
        /// exits, after ToArray has copied it, so the returned array does not share the set.
        /// </summary>
        public static ModelData[] FindModelsOfScenarios(ModelData[] models, ScenarioData[] scenarios)
        {
            using var pool = CollectionPool<HashSet<ModelData>, ModelData>.Get(out var modelSet);

            for (int i = 0; i < scenarios.Length; i++)
            {
                var model = FindModelOfScenario(models, scenarios[i]);

                if (model.IsValid())
                {
                    modelSet.Add(model);
                }
            }

            return modelSet.ToArray();
        }

        /// <summary>
        /// Scans each model's variant list for an entry whose identifier equals possibleVariant's
        /// and returns the first model that lists it. Models with a null or empty list are skipped.
        /// With no match, baseModel is default and the result is false.
        /// </summary>
        public static bool TryFindBaseModelOfVariant(ModelData[] models, ModelData possibleVariant, out ModelData baseModel)
        {
            for (int i = 0; i < models.Length; i++)
            {
                var modelToTest = models[i];

                if (modelToTest.modelContent.variants == null || modelToTest.modelContent.variants.Length == 0)
                {
                    continue;
                }

                for (int j = 0; j < modelToTest.modelContent.variants.Length; j++)
                {
                    var variant = modelToTest.modelContent.variants[j];

                    if (variant.modelIdentifier == possibleVariant.modelIdentifier)
                    {
                        baseModel = modelToTest;
                        return true;
                    }
                }
            }

            baseModel = default;
            return false;
        }

        /// <summary>
        /// Works as an extension method. A null or empty spectator location logs a warning with the
        /// model title and returns a fixed default string instead.
        /// </summary>
        public static string GetSpectatorLocation(this ModelData modelData)
        {
            if (string.IsNullOrEmpty(modelData.modelContent.spectatorLocation))
            {
                Debug.LogWarning($"Found model {modelData.modelContent.title} with no spectator location. Using default.");
                return "0,3,-3,0";
            }

            return modelData.modelContent.spectatorLocation;
        }

        /// <summary>
        /// FindObjectsSortMode.None leaves the order unspecified, so with several components the
        /// one returned is not defined. Inactive objects are excluded by default, and finding none
        /// returns null.
        /// </summary>
        public static ModelComponent FindModelComponentInScene()
        {
            var allModelComponents = UnityEngine.Object.FindObjectsByType<ModelComponent>(FindObjectsSortMode.None);

            if (allModelComponents.Length == 0)
            {
                return null;
            }

            return allModelComponents[0];
        }
    }
}
