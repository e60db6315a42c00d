/*
 * Player-list row that shows a nickname and keeps its Photon player, so the lobby can find the row
 * later.
 */
using UnityEngine;
using UnityEngine.UI;

using Photon.Pun;
using Photon.Realtime;


public class PlayerListing : MonoBehaviour
{
    public Text text;

    public Player Player { get; private set; }

    public void SetPlayerInfo(Player player)
    {
        Player = player;
        text.text = player.NickName;
    }
}
