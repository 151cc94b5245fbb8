/*
 * Destroys each root GameObject of a scene that carries a Camera. Cameras on child objects are not
 * checked, and Unity carries out Destroy at the end of the frame.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Echo.Scenario
{
	public class ScenarioSceneUtility : MonoBehaviour
	{
		public static void CleanRootGameObjectsFromCameras(Scene scene)
		{
			var gameObjects = scene.GetRootGameObjects();
			foreach (var gameObject in gameObjects)
			{
				if (gameObject.GetComponent(typeof(Camera)) != null)
				{
					Destroy(gameObject);
				}
			}
		}
	}
}
