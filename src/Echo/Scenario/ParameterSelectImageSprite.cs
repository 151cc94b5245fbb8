/*
 * Sets the sprite and color of a UI Image from a string parameter. "Geen" or "None" clear the
 * sprite and make the image transparent, and "Ingebouwd" restores the sprite and color captured at
 * Awake. Any other value is resolved by name, either from the serialized sprite array or from a
 * texture provider found under the tagged provider object. Remote textures are turned into sprites
 * once and cached by name. The provider is looked up on first use and kept once found.
 */
using Echo.Shared;
using Echo.Shared.Content;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Echo.Scenario
{
   public class ParameterSelectImageSprite : ParameterComponent<StringInstance>
   {
       #region MonoBehaviour Functions
   
       [Header("Graphic Values")]
       [SerializeField]
       private Image _image;
       [SerializeField] 
       private SpriteRetrievalMethod _spriteRetrieval;
       [SerializeField]
       private Sprite[] _sprites;
       
       private void Awake()
       {
           if (_spriteRetrieval == SpriteRetrievalMethod.REMOTE_USER_UPLOAD_REFERENCE)
           {
               // The cache is created only in remote mode; the project-reference path never reads
               // it.
               _createdRemoteSprites = new Dictionary<string, Sprite>();
           }
           
           // The original sprite and color are stored before any change, so "Ingebouwd" can
           // restore them and other values reuse the original color.
           _defaultSpriteValue = _image.sprite;
           _defaultImageColor = _image.color;
       }

       private void OnValidate()
       {
           if (Application.isPlaying == false || Instance.Controller == ParameterController.NONE)
           {
               return;
           }

           var change = ParameterStateChange.Editor(Instance.ControllerActorNumber);
           OnChangeStateRequest(change);
       }
       
       #endregion

       #region Parameter

       public override void OnChangeStateRequest(ParameterStateChange change)
       {
           SetImageSprite();
       }
       
       public override void AddFieldsToJson(JObject json)
       {
           base.AddFieldsToJson(json);
           // mediaUsage is set to 1 here. The value list is "Geen", "Ingebouwd", then sprite names
           // in array order, and SetImageSprite also accepts "None".
           json["mediaUsage"] = 1;
           AddEnumValueToJson(json, "Geen");
           AddEnumValueToJson(json, "Ingebouwd");
           foreach (var sprite in _sprites)
           {
               AddEnumValueToJson(json, sprite.name);
           }
       }

       #endregion

       #region Internal

       private void SetImageSprite()
       {
           var selectedSpriteName = Instance.currentValue;
           // Null or empty values leave the image untouched.
           if (string.IsNullOrEmpty(selectedSpriteName))
           {
               return;
           }

           switch (selectedSpriteName)
           {
               case "Geen":
               case "None":
               {
                   // A null sprite together with a clear color hides the image.
                   SetSprite(null, Color.clear);
                   return;
               }
               case "Ingebouwd":
               {
                   SetSprite(_defaultSpriteValue, _defaultImageColor);
                   return;
               }
           }

           Sprite newSprite;
           // A name that cannot be resolved still reaches SetSprite as null with the default
           // color, so the previous sprite is replaced rather than kept.
           switch (_spriteRetrieval)
           {
               case SpriteRetrievalMethod.CLIENT_PROJECT_REFERENCE:
               {
                   newSprite = GetSpriteUsingProjectReference(selectedSpriteName);
                   break;
               }
               case SpriteRetrievalMethod.REMOTE_USER_UPLOAD_REFERENCE:
               {
                   newSprite = GetSpriteUsingRemoteReference(selectedSpriteName);
                   break;
               }
               default:
                   throw new ArgumentOutOfRangeException();
           }

           SetSprite(newSprite, _defaultImageColor);
       }
       
       private Sprite GetSpriteUsingProjectReference(string spriteName)
       {
           var newSprite = GetSpriteUsingTextureName(spriteName);
           if (newSprite == null)
           {
               Debug.LogWarning($"[Parameter] {spriteName} not found in referenced sprites of {Instance.Title}");
           }
           return newSprite;
       }
       
       private Sprite GetSpriteUsingTextureName(string spriteName)
       {
           // The first sprite with a matching name wins.
           foreach (var sprite in _sprites)
           {
               if (sprite.name == spriteName)
               {
                   return sprite;
               }
           }

           return null;
       }

       private Sprite GetSpriteUsingRemoteReference(string spriteName)
       {
           if (!InitializeTextureProvider())
           {
               return null;
           }

           Texture2D newTexture = _textureProvider.GetTexture(spriteName);
           if (newTexture == null)
           {
               Debug.LogWarning($"[Parameter] {spriteName} not found in remote textures of {Instance.Title}");
               return null;
           }
           
           // Each name is converted only once, and later selections of the same name reuse the
           // cached sprite even though the provider is asked for the texture again.
           if (!_createdRemoteSprites.TryGetValue(spriteName, out var newSprite))
           {
               newSprite = TextureUtility.TextureToSprite(newTexture);
               _createdRemoteSprites.Add(spriteName, newSprite);
           }
           return newSprite;
       }

       private void SetSprite(Sprite value, Color color)
       {
           _image.sprite = value;
           _image.color = color;
       }

       private bool InitializeTextureProvider()
       {
           // A found provider is cached. A failed lookup is retried and logged on each remote
           // request.
           if (_textureProvider != null)
           {
               return true;
           }

           // Inactive children of the tagged provider object are searched too.
           _textureProvider = TaggedGameObjects.Provider.GetComponentInChildren<IRemoteTextureProvider>(true);
           if (_textureProvider == null)
           {
               Debug.LogWarning($"Could not find texture provider on {Instance.Controller}.");
           }

           return _textureProvider != null;
       }
      
      #endregion
      
      #region Stored Variables

      private IRemoteTextureProvider _textureProvider;

       private Dictionary<string, Sprite> _createdRemoteSprites;
       
       private Sprite _defaultSpriteValue;
       private Color _defaultImageColor;

       #endregion
   }
}
