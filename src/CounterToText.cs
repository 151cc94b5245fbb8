/*
 * Holds an integer counter; each AdjustCounter call adds to it and writes it to a text field using
 * the configured numeric format.
 */
using UnityEngine;
using TMPro;

public class CounterToText : MonoBehaviour
{
    [SerializeField]
    private int _counter;
    [SerializeField]
    private TMP_Text _counterText;
    [SerializeField]
    private string _format = "D1";

    public void AdjustCounter(int amount)
    {
        _counter += amount;
        UpdateCounter();
    }

    private void UpdateCounter()
    {
        _counterText.text = _counter.ToString(_format);
    }
}
