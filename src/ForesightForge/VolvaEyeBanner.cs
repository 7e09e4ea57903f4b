/*
 * Shows upgrade predictions as a banner in the inventory screen. Initialize creates a single
 * holder object under the inventory root, attaches this component to it, stores that in Instance,
 * and then builds the banner hidden. UpdateDisplay picks the title and status text from a
 * Prediction's SuccessCount, Mode and NextFailure and then shows the banner. SetVisible toggles it
 * without changing the text.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace ForesightForge
{
    /// <summary>
    /// Runic banner docked above the Inventory UI that announces result predictions and warnings.
    /// </summary>
    public class VolvaEyeBanner : MonoBehaviour
    {
        /// <summary>
        /// Set only by Initialize, so it stays null until the first call that gets a usable gui;
        /// callers must null-check it.
        /// </summary>
        public static VolvaEyeBanner Instance { get; private set; }

        /// <summary>
        /// Assigned in BuildUI; UpdateDisplay and SetVisible do nothing while it is null.
        /// </summary>
        private ValheimShared.UI.ValheimUiBanner m_banner;

        /// <summary>
        /// Bootstraps the banner inside the active inventory canvas.
        /// </summary>
        /// <param name="gui">The active vanilla inventory root gui.</param>
        public static void Initialize(InventoryGui gui)
        {
            // Only one banner instance is created
            if (Instance != null)
            {
                // A later call with a different gui returns here, so the banner stays under the
                // first gui it was built in.
                return;
            }

            if (gui == null)
                return;

            // Prefers the inventory root panel so the banner sits in that panel's hierarchy; falls
            // back to the gui's own transform when the root is unset.
            Transform guiRoot = gui.m_inventoryRoot != null ? gui.m_inventoryRoot.transform : gui.transform;
            if (guiRoot == null) return;

            GameObject bannerObj = new GameObject("VolvaEyeBanner_Holder");
            bannerObj.transform.SetParent(guiRoot, false);

            Instance = bannerObj.AddComponent<VolvaEyeBanner>();
            // The banner is built under guiRoot itself, not under the holder, so it ends up a
            // sibling of the holder object.
            Instance.BuildUI(guiRoot);
        }

        private void BuildUI(Transform parent)
        {
            // Construct natively styled banner using core shared builder
            m_banner = ValheimShared.UI.ValheimUiBuilder.CreateBanner(
                "ForesightForge_ProphecyBanner",
                "-- VOLVA'S PROPHECY --",
                "Peering into the weave of fate...",
                new Vector2(520, 88),
                parent,
                true
            );

            RectTransform rect = m_banner.GetComponent<RectTransform>();
            if (rect != null)
            {
                // Anchors and pivot all at the center, so anchoredPosition (0, 210) puts the
                // banner's center 210 units above the parent's center.
                rect.anchorMin = new Vector2(0.5f, 0.5f);
                rect.anchorMax = new Vector2(0.5f, 0.5f);
                rect.pivot = new Vector2(0.5f, 0.5f);
                rect.anchoredPosition = new Vector2(0, 210);
            }

            // Stays hidden until the first UpdateDisplay call.
            m_banner.Hide();
        }

        /// <summary>
        /// Safe dynamic refresh of visual colors and labels.
        /// </summary>
        public void UpdateDisplay(UpgradeSimulator.Prediction prediction, string itemName)
        {
            if (m_banner == null) return;

            if (prediction.SuccessCount > 0)
            {
                // For example, SuccessCount 1 gives "upgrade" and 3 gives "upgrades".
                string plural = prediction.SuccessCount > 1 ? "s" : "";
                m_banner.SetTitle("<color=#FFBA40>-- VOLVA'S PROPHECY --</color>");
                // Only tier-scaled predictions name the failure kind after the successes; vanilla
                // ones get the plain count line.
                if (prediction.Mode == UpgradeSimulator.OutcomeMode.TierScaled)
                {
                    if (prediction.NextFailure == UpgradeSimulator.NextFailureType.NoChange)
                    {
                        m_banner.SetStatus("<color=#FFF5EA>Sees </color><color=#55FF55><b>" + prediction.SuccessCount + "</b></color><color=#FFF5EA> upgrade" + plural +
                            "! <color=#70C0FF>(Next failure will RESIST safely)</color></color>");
                    }
                    else if (prediction.NextFailure == UpgradeSimulator.NextFailureType.Downgrade)
                    {
                        m_banner.SetStatus("<color=#FFF5EA>Sees </color><color=#55FF55><b>" + prediction.SuccessCount + "</b></color><color=#FFF5EA> upgrade" + plural +
                            "! <color=#FFAA00>(Caution: Will DOWNGRADE on failure)</color></color>");
                    }
                    else
                    {
                        // Also reached when NextFailure is None, so a look-ahead that found no
                        // failure still shows the shatter warning.
                        m_banner.SetStatus("<color=#FFF5EA>Sees </color><color=#55FF55><b>" + prediction.SuccessCount + "</b></color><color=#FFF5EA> upgrade" + plural +
                            "! <color=#FF4444>(Warning: Will SHATTER on failure)</color></color>");
                    }
                }
                else
                {
                    m_banner.SetStatus("<color=#FFF5EA>Sees </color><color=#55FF55><b>" + prediction.SuccessCount + "</b></color><color=#FFF5EA> successful upgrade" + plural + " in this item's future!</color>");
                }
            }
            else
            {
                // With no successes, the title itself carries the failure kind instead of the
                // prophecy heading.
                if (prediction.NextFailure == UpgradeSimulator.NextFailureType.NoChange)
                {
                    m_banner.SetTitle("<color=#FFBA40>-- VOLVA'S EYE : </color><color=#70C0FF>RESISTANCE</color><color=#FFBA40> --</color>");
                    m_banner.SetStatus("<color=#FFF5EA>The thread holds firm! 0 upgrades (Will </color><color=#70C0FF><b>RESIST / NO CHANGE</b></color><color=#FFF5EA>)</color>");
                }
                else if (prediction.NextFailure == UpgradeSimulator.NextFailureType.Downgrade)
                {
                    m_banner.SetTitle("<color=#FFBA40>-- VOLVA'S EYE : </color><color=#FFAA00>WARNING</color><color=#FFBA40> --</color>");
                    m_banner.SetStatus("<color=#FFF5EA>The thread frays! 0 upgrades remaining (Will </color><color=#FFAA00><b>DOWNGRADE</b></color><color=#FFF5EA>)</color>");
                }
                else if (prediction.NextFailure == UpgradeSimulator.NextFailureType.Break)
                {
                    m_banner.SetTitle("<color=#FFBA40>-- VOLVA'S EYE : </color><color=#FF4444>DOOM</color><color=#FFBA40> --</color>");
                    m_banner.SetStatus("<color=#FFF5EA>The item will </color><color=#FF4444><b>SHATTER</b></color><color=#FFF5EA> and be </color><color=#FF4444><b>DESTROYED</b></color><color=#FFF5EA> on the next strike!</color>");
                }
                else
                {
                    // Reached when no failure was recorded, for example a default Prediction from
                    // null inputs or a zero look-ahead.
                    m_banner.SetTitle("<color=#FFBA40>-- VOLVA'S EYE --</color>");
                    m_banner.SetStatus("<color=#FFF5EA>The weave is clouded for this offering.</color>");
                }
            }

            // Every branch ends here, so even the clouded case makes the banner visible.
            m_banner.Show();
        }

        public void SetVisible(bool visible)
        {
            if (m_banner != null)
            {
                m_banner.SetVisible(visible);
            }
        }
    }
}
