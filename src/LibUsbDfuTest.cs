/*
 * A Unity test component for firmware download. Setting doTest makes the next Update start a
 * background task. That task opens the first USB device with vendor 0x2433 and product 0xB300 over
 * DFU, and asks the user for a .bin file. It writes the file as a single memory segment starting
 * at 0x9000_0000, then manifests, closes and disposes the device. Download progress is reported
 * through ErrorInformer.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using QuavaVex.Services;
using DeviceProgramming.Memory;
using LibUsbDfu;
using LibUsbDotNet;
using SFB;
using UnityEngine;

public class LibUsbDfuTest : MonoBehaviour
{
    public bool doTest;
    public string defaultPath = "";
    
    private const UInt64 StartAddressWheelbase = 0x9000_0000;
    
    private void Update()
    {
        if (doTest)
        {
            // The flag is cleared before the task starts, so each toggle runs the test once.
            doTest = false;
            Task.Run(DfuTest);
        }
    }

    private void DfuTest()
    {
        Device device;
        try
        {
            device = Device.OpenFirst(UsbDevice.AllDevices, 0x2433, 0xB300);
        }
        catch (Exception e)
        {
            ErrorInformer.AddErrorMessage("Didn't find wheelbase in dfu mode");
            ErrorInformer.AddException(e);
            return;
        }

        var paths = StandaloneFileBrowser.OpenFilePanel("Select FW", defaultPath, "bin", false);
        
        // A cancelled file dialog closes the device without writing to it.
        if (paths == null || paths.Length == 0)
        {
            device.Close();
            device.Dispose();
            return;
        }
        
        var data = File.ReadAllBytes(paths[0]);
        // The whole file becomes one segment that begins at StartAddressWheelbase.
        var segment = new Segment(StartAddressWheelbase, data);
        var raw = new RawMemory();
        
        raw.TryAddSegment(segment);

        // The progress handler is attached before DownloadFirmware, so it receives this download's
        // progress.
        device.DownloadProgressChanged += OnDownloadFileProgress;

        device.DownloadFirmware(raw);
        device.Manifest();
        device.Close();
        device.Dispose();
    }

    public void OnDownloadFileProgress(object sender, System.ComponentModel.ProgressChangedEventArgs eventArgs)
    {
        ErrorInformer.AddErrorMessage(string.Format("Download Progress: {0}", eventArgs.ProgressPercentage));
    }
}
