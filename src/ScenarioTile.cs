using Echo;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ScenarioTile : MonoBehaviour
{
    [Header("Tile Components")]
    [SerializeField] private TMP_Text _scenarioTitle = null;
    [SerializeField] private TMP_Text _scenarioModelTitle = null;
    [SerializeField] private RawImage _scenarioThumbnail = null;

    private ScenarioUIManager _manager;

    public ScenarioEntry EntryData { get; private set; }

    private void OnEnable()
    {
        _manager = GetComponentInParent<ScenarioUIManager>();
    }

    public void SetTileData(ScenarioEntry entryData)
    {
        EntryData = entryData;

        var scenarioContent = entryData.data.scenarioContent;
        _scenarioTitle.text = string.IsNullOrEmpty(scenarioContent.meta.title) ? "<MISSING NAME>" : scenarioContent.meta.title;
        _scenarioModelTitle.text = entryData.modelName;
        _scenarioThumbnail.texture = entryData.thumbnail;
    }

    public void SetTileSize(float size)
    {
        GetComponent<LayoutElement>().preferredHeight = size;
    }

    /// <summary>
    /// Called by the tile's button.
    /// </summary>
    public void SelectScenario()
    {
        _manager.SelectScenario(EntryData);
    }
}
