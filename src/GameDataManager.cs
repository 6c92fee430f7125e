/*
 * Keeps a single Unity instance: a later copy destroys its own GameObject in Awake, while Start
 * initialises global data, clears the sim data and starts SimConnect, which OnApplicationQuit
 * stops.
 */
using Assets.Race_Hub_Scripts.Services.SimData;
using UnityEngine;

public class GameDataManager : MonoBehaviour
{
    public static GameDataManager Instance { get; private set; }
    public bool enableGameData;

    private void Awake()
    {
        SingletonInstanceCheck();
    }

    private void Start()
    {
        GlobalData.Initialize();
        GlobalSimData.Clear(0, false, null);
        SimConnect.Start();
    }

    private void SingletonInstanceCheck()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(this.gameObject);
            return;
        }

        Instance = this;
    }

    void OnApplicationQuit()
    {
        SimConnect.Stop();
    }
}
