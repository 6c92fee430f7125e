/*
 * Shows one page per content panel. The inspector maps each panel type to its page objects, and
 * SetStartIndex records which page to activate.
 */
using System.Collections.Generic;
using Race_Hub_Scripts.SimSportsDevices.XML;
using UnityEngine;

namespace Race_Hub_Scripts.UIManager
{
    public class ContentPanelHandler : MonoBehaviour
    {
        [SerializeField] private List<SerializableKeyValuePair<ContentPanelType, List<GameObject>>> panels = new List<SerializableKeyValuePair<ContentPanelType, List<GameObject>>>();

        private readonly Dictionary<ContentPanelType, int> startIndices = new Dictionary<ContentPanelType, int>();

        public void SetStartIndex(ContentPanelType panel, int startIndex, bool panelActive)
        {
            // Recorded before showing the page, because ShowStartPage reads the index from this
            // map.
            startIndices[panel] = startIndex;

            if (panelActive)
            {
                ShowStartPage(panel);
            }
        }

        private void ShowStartPage(ContentPanelType panel)
        {
            foreach (var entry in panels)
            {
                if (entry.Key != panel)
                {
                    continue;
                }

                for (int i = 0; i < entry.Val.Count; i++)
                {
                    // Activates only the start page and hides the rest. An out-of-range index
                    // hides every page, and duplicate entries for the panel each get the same
                    // treatment.
                    entry.Val[i].SetActive(i == startIndices[panel]);
                }
            }
        }
    }
}
