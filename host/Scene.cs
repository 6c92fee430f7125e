using System;
using System.Reflection;
using QuavaVex;
using QuavaVex.MenuHandling.DialogBoxes;
using ServicesAndManagers;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UI;

namespace Host
{
    // Builds what Unity would load from the scene file: the objects, their components and serialized fields.
    public static class Scene
    {
        public static GameObject NewObject(string name, bool active = true)
        {
            var gameObject = new GameObject(name);
            gameObject.SetActive(active);
            return gameObject;
        }

        // Fields are set before Awake, as the scene file would: the object is activated last.
        public static T Add<T>(string name, params (string field, object value)[] fields) where T : Component, new()
        {
            var gameObject = NewObject(name, false);
            var component = gameObject.AddComponent<T>();
            Set(component, fields);
            gameObject.SetActive(true);
            return component;
        }

        public static void Set(object target, params (string field, object value)[] fields)
        {
            foreach (var (name, value) in fields)
            {
                FieldInfo field = null;
                for (var type = target.GetType(); field == null && type != null; type = type.BaseType)
                {
                    field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                }
                if (field == null)
                {
                    throw new ArgumentException($"{target.GetType().Name} has no field {name}");
                }
                field.SetValue(target, value);
            }
        }

        public static TextMeshProUGUI Text(string name) => Add<TextMeshProUGUI>(name);

        public static Button Button(string name) => Add<Button>(name);

        // The app-wide services every other part of the scene relies on.
        public static void BuildCore(float quitTimeoutSeconds = 5f, float inputLockerMinTime = 2f)
        {
            LocalizedString.Strings[("UI", "QuitMessage")] = "Saving settings and closing, please wait...";
            Add<GetSWVersion>("SWVersion", ("versionType", SWVersionType.RELEASE));
            Add<CoroutineHandler>("CoroutineHandler");
            Add<LogFileManager>("LogFileManager");
            Add<InputLockerManager>("InputLocker",
                ("lockerRoot", NewObject("InputLocker.Root", false)),
                ("spinner", NewObject("InputLocker.Spinner", false)),
                ("title", NewObject("InputLocker.Title", false)),
                ("messageText", Text("InputLocker.Message")),
                ("loadingBar", Add<Slider>("InputLocker.LoadingBar")));
            Add<DialogBoxHandler>("DialogBox",
                ("dialogRoot", NewObject("DialogBox.Root", false)),
                ("dialogTitle", Text("DialogBox.Title")),
                ("dialogMessage", Text("DialogBox.Message")),
                ("confirmButton", Button("DialogBox.Confirm")),
                ("notificationRoot", NewObject("Notification.Root", false)),
                ("notificationText", Text("Notification.Text")));
            Add<ApplicationQuitManager>("ApplicationQuitManager",
                ("quitTimeoutSeconds", quitTimeoutSeconds),
                ("inputLockerMinTime", inputLockerMinTime),
                ("localizedStringInputLockerMessage", new LocalizedString("UI", "QuitMessage")));
            Add<DebugManager>("DebugManager", ("debugButton1", Button("DebugButton1")));
        }
    }
}
