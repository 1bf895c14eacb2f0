using UnityEngine;

namespace DordaLin
{
    // The team menus: setup, teams, the soldier menu and the armory, one screen open at a time.
    [DisallowMultipleComponent]
    public sealed class WETeamMenus : MonoBehaviour
    {
        public enum Screen { None, Setup, Teams, Soldier, Armory }
        /// <summary>
        /// A single value, so at most one screen is ever open; None means no menu is showing.
        /// </summary>
        public Screen Open { get; set; } = Screen.None;

        public void Build()
        {
        }

        public void OpenSetup()
        {
        }

        public void OpenTeams()
        {
        }

        public void Back()
        {
        }
    }
}
