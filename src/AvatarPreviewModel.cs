using UnityEngine;
/// <summary>
/// Manages UI stage for avatar preview.
/// </summary>
[System.Serializable]
public class AvatarPreviewModel
{
    public GameObject _avatarModel;
    public Echo.AI.AICharacterType type;
    public GameObject prefab;
    public RuntimeAnimatorController controller;
    public Sprite icon;
}
