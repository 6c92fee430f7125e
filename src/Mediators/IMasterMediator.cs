/*
 * Contract for a mediator that is told when its panel, and each sub-panel GameObject, is enabled
 * or disabled.
 */
using UnityEngine;

namespace Mediators
{
    public interface IMasterMediator
    {
        void OnPanelEnable();

        void OnPanelDisable();

        void OnSubPanelEnable(GameObject subPanel);

        void OnSubPanelDisable(GameObject subPanel);
    }
}
