using Newtonsoft.Json.Linq;
using UnityEngine;

using Random = UnityEngine.Random;

namespace Echo.Scenario
{

  public class ParameterTrendLine : ParameterComponent<FloatInstance>
  {
    [Header("Graphic Values")]
    [SerializeField] private ScalingMethod _scalingMethod;
    [SerializeField] private InstanceGraphicValueSegment[] _segmentedValues;
    [SerializeField] private float _graphWidth = 1;
    [SerializeField] private float _graphHeight = 1;
    [SerializeField] private int _timeSteps = 10;
    [SerializeField] private float _updateFrequency = 1;
    [SerializeField] private float _graphNoise;
    [SerializeField] private LineRenderer _lineRenderer;

    // Internal
    private float _nextGraphValueUpdate;
    private float _timeSinceLastUpdate;
    private float _updateTime;
    private bool _requiresInitialization = true;

    private void Awake()
    {
      SetUpdateTime();
    }

    private void Start()
    {
      // Draws a flat line at 0 and clears _requiresInitialization; only OnLinkedToInstance or
      // OnReInitialize set it again.
      InitializeGraph(0);
    }

    private void OnValidate()
    {
      if (!Application.isPlaying || Instance.Controller == ParameterController.NONE) {
        return;
      }

      // Inspector edits are applied only while a rebuild is pending.
      if (!_requiresInitialization) {
        return;
      }

      ParameterStateChange change = ParameterStateChange.Editor(Instance.ControllerActorNumber);
      SetUpdateTime();
      OnChangeStateRequest(change);

      UpdateGraph();
    }

    private void Update()
    {
      // Don't update if there is no instance
      if (!Instance.IsUpdateReady) {
        return;
      }

      _timeSinceLastUpdate += Time.deltaTime;

      // Don't update if the update time hasn't been reached
      if (_timeSinceLastUpdate < _updateTime) {
        return;
      }

      // Reset time after updating
      _timeSinceLastUpdate = 0;

      UpdateGraph();
    }

    public override void OnReInitialize()
    {
      base.OnReInitialize();

      // Graph values must be re-initialized on parameter re-initialization
      // as it may be marked dirty from Explore mode.
      _requiresInitialization = true;
    }

    public override void OnChangeStateRequest(ParameterStateChange change)
    {
      // The scaled value is stored on every change but drawn only as the next new point, unless a
      // full rebuild is pending.
      SetNextGraphValueUpdate();

      if (_requiresInitialization) {
        // Re-initialize the whole graph using the value when the instance value is synchronized.
        // This also prevents an initial change within Explore mode from being applied.
        InitializeGraph(_nextGraphValueUpdate);
      }  
    }

    public override void OnLinkedToInstance(ParameterController controller)
    {
      base.OnLinkedToInstance(controller);

      // Change the graph properties (like scaling method or timesteps); configured in Explore mode.
      _requiresInitialization = true;
    }

    private void SetNextGraphValueUpdate()
    {
      _nextGraphValueUpdate = GetGraphValue();
    }

    private void SetUpdateTime()
    {
      _updateTime = 1 / _updateFrequency;
    }

    private void InitializeGraph(float graphValue)
    {
      // The new graph value is set before being initialized
      _nextGraphValueUpdate = graphValue;

      // _timeSteps+1 points are spaced _graphHeight/_timeSteps apart vertically, with x as the
      // graph value; height 1 and 10 steps give y = 0, 0.1, ..., 1.0.
      Vector3[] positions = new Vector3[_timeSteps + 1];

      for (int i = 0; i < positions.Length; i++) {
        float height = _graphHeight / (_timeSteps) * i;
        float width = RandomizeUsingNoise(_nextGraphValueUpdate);

        Vector3 position = new Vector3(width, height, 0);

        positions[i] = position;
      }

      _lineRenderer.positionCount = positions.Length;
      _lineRenderer.SetPositions(positions);

      _requiresInitialization = false;
    }

    private void UpdateGraph()
    {
      Vector3[] positions = new Vector3[_timeSteps + 1];

      // Move every point up (except for the first one!)
      for (int i = 1; i < _lineRenderer.positionCount; i++) {
        Vector3 point = _lineRenderer.GetPosition(i);
        float height = point.y - _graphHeight / (_timeSteps);

        positions[i - 1] = new Vector3(point.x, height, 0);
      }

      // Calculate new position for the latest point
      float width = RandomizeUsingNoise(_nextGraphValueUpdate);
      float newPointHeight = _graphHeight / (_timeSteps) * (positions.Length - 1);
      Vector3 newPoint = new Vector3(width, newPointHeight, 0);

      // Set the last point
      positions[positions.Length - 1] = newPoint;

      _lineRenderer.SetPositions(positions);
    }

    private float RandomizeUsingNoise(float graphValue)
    {
      // Noise is given in thousandths: _graphNoise 5 gives ±0.005 around the value.
      float graphNoiseMax = _graphNoise / 1000;

      return Random.Range(graphValue - graphNoiseMax, graphValue + graphNoiseMax);
    }

    private float GetGraphValue()
    {
      // For a segmented graph, the value is scaled differently
      if (_scalingMethod == ScalingMethod.SEGMENTED) {
        return ParameterUtility.ScaleFloatSegmented(Instance.currentValue, _segmentedValues);
      }

      // Non-segmented values are scaled with 0 and _graphWidth as the target range.
      return ParameterUtility.ScaleFloat(Instance, _scalingMethod, 0, _graphWidth);
    }

  }
}
