using UnityEngine;
using UnityEngine.UI;

public class UIDynamicAspectRatioFitter : MonoBehaviour
{
    private AspectRatioFitter aspectRatioFitter;
    private Image image;
    private Sprite lastSprite;

    void Start()
    {
        aspectRatioFitter = GetComponent<AspectRatioFitter>();
        image = GetComponent<Image>();

        // Store the initial sprite to detect changes
        lastSprite = image.sprite;

        // Set the initial aspect ratio based on the current sprite
        UpdateAspectRatio();
    }

    void Update()
    {
        // Check if the sprite has changed
        if (image.sprite != lastSprite)
        {
            UpdateAspectRatio();
            lastSprite = image.sprite;
        }
    }

    private void UpdateAspectRatio()
    {
        if (image.sprite != null)
        {
            // Calculate the aspect ratio of the sprite
            float aspectRatio = image.sprite.rect.width / image.sprite.rect.height;

            // Update the AspectRatioFitter to maintain this aspect ratio
            aspectRatioFitter.aspectRatio = aspectRatio;
        }
    }
}
