/*
 * Base for serializable sub-panel mediators tied to one subPanel. Subclasses must supply Init,
 * GetSavedSettings and OnSubPanelDisable, while enabling is an optional no-op.
 */
using System;
using UnityEngine;

namespace Mediators
{
    [Serializable]
    public abstract class SubPanelMediatorBase
    {
        public GameObject subPanel;

        public abstract void Init();

        public abstract void GetSavedSettings();

        public abstract void OnSubPanelDisable();

        public virtual void OnSubPanelEnable() { }
    }
}
