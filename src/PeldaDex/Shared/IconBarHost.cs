/*
 * Relays this Unity object's OnGUI calls and its destruction to IconBar.
 */
using UnityEngine;

namespace PeldaDex.Shared
{
    internal sealed class IconBarHost : MonoBehaviour
    {
        private void OnGUI() { IconBar.HostGUI(gameObject); }
        private void OnDestroy() { IconBar.HostDestroyed(); }
    }
}
