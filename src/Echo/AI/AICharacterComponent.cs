/*
 * Base MonoBehaviour for AI characters: subclasses supply the character, session and assistant
 * data and the conversation controls, while this class caches the sibling AIConversationBehaviour
 * in Awake and, once Initialize runs, finds a head transform on the skin and attaches the audio
 * source to it. HeadTransform stays null until Initialize is called, and nothing here calls it.
 */
using CrazyMinnow.SALSA;
using Echo.Scenario;
using Echo.Shared;
using OpenAI.Assistants;
using System.Threading.Tasks;
using UnityEngine;

namespace Echo.AI {

    /// <summary>
    /// Interface to communicate with the AICharacter components.
    /// </summary>
    public abstract class AICharacterComponent : MonoBehaviour {
        [Header("References")]
        [SerializeField] protected AudioSource _audioSource;
        [SerializeField] protected GameObject _skin;

        // "local" character data
        public abstract AICharacterData CharacterData { get; }
        public abstract AICharacterSessionData SessionData { get; }
        public abstract AssistantResponse AssistantData { get; }
        public abstract bool IsInitializing { get; }
        public abstract bool IsBusy { get; }
        public abstract AICharacterState State { get; }
        public Transform HeadTransform { get; private set; }
        public AudioSource LocalAudioSource { get => _audioSource; }
        public AIConversationBehaviour ConversationBehaviour { get; private set; }

        public abstract void StartConversation(IPlayerConversationBehaviour player);
        public abstract void EndConversation();
        public abstract void StopBehaviour();

        /// <summary>
        /// These defaults describe a character that is always owned locally and can always be taken
        /// over; subclasses override them to change that.
        /// </summary>
        public virtual bool IsChangingOwner => false;

        protected virtual void Awake() {
            ConversationBehaviour = GetComponent<AIConversationBehaviour>();
        }

        public virtual bool CanTakeOverConversation() => true;
        public virtual void TakeOverConversation() { }
        public virtual bool IsOwnedByMe() => true;

        public async Task RequestGenericResponseAsync(GenericAIResponseType type) {
            // The call uses destroyCancellationToken, so a pending audio request is cancelled once
            // this component is destroyed.
            await GetComponent<AIConversationBehaviour>().PostGenericResponseAudioAsync(type, destroyCancellationToken);
        }

        protected virtual void Initialize() {
            HeadTransform = GetHeadTransformFromSkin(_skin);
            TransformUtility.ParentAndPosition(_audioSource.transform, HeadTransform);
        }

        /// <summary>
        /// Returns the first transform of the first head bone, or the Eyes component's own
        /// transform when either list is empty. A skin without Eyes leaves eyes null, so the Count
        /// access throws.
        /// </summary>
        private Transform GetHeadTransformFromSkin(GameObject skin) {
            var eyes = skin.GetComponent<Eyes>(); // I know that it's weird as a word but it's only because it exists on the skinned mesh
            if (eyes.headBones.Count == 0) {
                return eyes.transform;
            }

            if (eyes.headBones[0].trans.Count == 0) {
                return eyes.transform;
            }

            return eyes.headBones[0].trans[0];
        }
    }
}
