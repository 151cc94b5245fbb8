/*
 * Keeps the scenario pointer's position, orientation and visibility in step across the network
 * through a guide player property. ScenarioPointerEventData is the payload, turned into a JSON
 * string and parsed back from it. ScenarioPointer listens for in-room callbacks and applies each
 * update from actor 1 by moving and showing the pointer, or by resetting and hiding it. On the
 * guide it hides itself at Start. On an explore it restores whatever state the property already
 * holds, so a late joiner sees the current pointer.
 */
using Echo.Scenario;
using ExitGames.Client.Photon;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Echo.Networking
{
    /// <summary>
    /// Networked struct for marker information.
    /// </summary>
    public struct ScenarioPointerEventData
    {
        public Vector3 position;
        public Vector3 normal;
        public bool enable;

        /// <summary>
        /// Never assigned, so it holds default values: zero vectors and enable false.
        /// </summary>
        public static ScenarioPointerEventData Disabled;

        /// <summary>
        /// Vectors are written as strings through ParameterUtility and enable as a JSON boolean,
        /// all as compact JSON.
        /// </summary>
        public string ToJson()
        {
            return new JObject
            {
                ["position"] = ParameterUtility.Vector3ToString(position),
                ["normal"] = ParameterUtility.Vector3ToString(normal),
                ["enable"] = enable,
            }.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Expects all three keys. A missing key gives a null token, which throws here. bool.Parse
        /// accepts the "True"/"False" text produced by a JSON boolean's ToString.
        /// </summary>
        public static ScenarioPointerEventData Deserialize(string jsonString)
        {
            var jsonObject = JObject.Parse(jsonString);
            var markerInfo = new ScenarioPointerEventData
            {
                position = ParameterUtility.StringToVector3(jsonObject["position"].ToString()),
                normal = ParameterUtility.StringToVector3(jsonObject["normal"].ToString()),
                enable = bool.Parse(jsonObject["enable"].ToString()),
            };
            return markerInfo;
        }
    }

    public class ScenarioPointer : MonoBehaviour, IInRoomCallbacks
    {
        /// <summary>
        /// Follows the GameObject's own active flag, which Toggle sets.
        /// </summary>
        public bool IsActive => gameObject.activeSelf;

        private void Awake()
        {
            // The registration made here is removed in OnDestroy, so a destroyed pointer gets no
            // more Photon callbacks.
            PhotonNetwork.AddCallbackTarget(this);
        }

        private void Start()
        {
            switch (EchoApp.GetAppType())
            {
                case EchoAppType.GUIDE:
                    gameObject.SetActive(false);
                    break;
                case EchoAppType.EXPLORE:
                    InitializeStateForExplore();
                    break;
            }
        }

        private void OnDestroy()
        {
            PhotonNetwork.RemoveCallbackTarget(this);
        }

        /// <summary>
        /// Without a stored pointer property, the pointer starts hidden.
        /// </summary>
        private void InitializeStateForExplore()
        {
            EchoExplore.MoveGameObjectToScene(gameObject);

            if (PUNSession.TryGetGuideProperty<string>("ScenarioPointerPosition", out var dataJson))
            {
                var data = ScenarioPointerEventData.Deserialize(dataJson);
                Toggle(data);
                return;
            }

            gameObject.SetActive(false);
        }

        /// <summary>
        /// When enabled, the pointer is placed at the position and its up axis is turned to the
        /// surface normal. When disabled, the transform is reset before the pointer is hidden.
        /// </summary>
        private void Toggle(ScenarioPointerEventData data)
        {
            if (data.enable)
            {
                transform.position = data.position;
                transform.up = data.normal;
                gameObject.SetActive(true);
            }
            else
            {
                transform.position = Vector3.zero;
                transform.rotation = Quaternion.identity;
                gameObject.SetActive(false);
            }
        }

        public void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps)
        {
            // Only changes to actor number 1's properties move the pointer. Every other player's
            // property update is ignored.
            if (targetPlayer.ActorNumber != 1)
            {
                return;
            }

            if (!changedProps.TryGetValue("ScenarioPointerPosition", out var dataJson))
            {
                return;
            }

            var data = ScenarioPointerEventData.Deserialize((string)dataJson);
            Toggle(data);
        }

        /// <summary>
        /// The remaining members of IInRoomCallbacks have no work to do here.
        /// </summary>
        public void OnPlayerEnteredRoom(Player newPlayer)
        {
        }

        public void OnPlayerLeftRoom(Player otherPlayer)
        {
        }

        public void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged)
        {
        }

        public void OnMasterClientSwitched(Player newMasterClient)
        {
        }
    }
}
