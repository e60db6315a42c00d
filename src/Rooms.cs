/*
 * Runs the lobby: it connects with a random nickname, joins the lobby, keeps the room list current
 * and creates or joins two-player rooms by name. Inside a room it lists the players, and the
 * master picks the game length, fading and the two word rules. Each change goes into a settings
 * table and is mirrored to the other player as label text through an event. Starting writes the
 * table to the master's player properties for the game scene, closes and hides the room, and loads
 * scene 1 a second later.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

using UnityEngine;
using UnityEngine.UI;

using Photon.Pun;
using Photon.Realtime;
using System;
using ExitGames.Client.Photon;

public class Rooms : MonoBehaviourPunCallbacks, IOnEventCallback
{

    /// <summary>
    /// These codes are kept apart from the ones Play uses.
    /// </summary>
    public const byte UpdateSettingsTextEvent = 2;
    public const byte UpdateStartingTextEvent = 3;

    [SerializeField]
    private Text _roomName;
    
    /// <summary>
    /// Rows are matched to room updates by room name.
    /// </summary>
    List<RoomListing> _listings = new List<RoomListing>();
    public RoomListing roomListing;

    public Transform content;

    public GameObject inRoomCanvas;

    List<PlayerListing> _playerListings = new List<PlayerListing>();
    public Transform playerContent;
    public PlayerListing playerListing;

    public Slider time;
    public Text threeFive;

    public Slider fade;
    public Text onOff;

    public Toggle notWord;
    public Toggle repeatWord;

    public Text notWordLabel;
    public Text repeatWordLabel;

    public InputField inputField;

    /// <summary>
    /// Keys time, fade, word and repeat, each present only after its control has changed; Play
    /// falls back to defaults for the rest.
    /// </summary>
    ExitGames.Client.Photon.Hashtable _settings = new ExitGames.Client.Photon.Hashtable();

    public Text startButtonText;

    void Start(){

        // Both toggles share one handler, which tells them apart by reference.
        notWord.onValueChanged.AddListener(delegate {
                ToggleValueChanged(notWord);
        });

        repeatWord.onValueChanged.AddListener(delegate {
                ToggleValueChanged(repeatWord);
        });

        inputField.ActivateInputField();

        // Lets the master's LoadLevel bring the other client into the game scene too.
        PhotonNetwork.AutomaticallySyncScene = true;
        // The int Range excludes its top bound, so names run from Player1000 to Player9999.
        PhotonNetwork.NickName = "Player" + UnityEngine.Random.Range(1000, 10000);
        PhotonNetwork.ConnectUsingSettings();
    }

    public override void OnConnectedToMaster()
    {
        // Also brings a player back to the room list after LeaveRoom.
        PhotonNetwork.JoinLobby();
    }

    void Update(){
    }

    private void SendUpdateSettingsTextEvent()
    {
        // OnEvent reads this order back: time, fade, not-word, repeat.
        object[] content =  new object[]{time.value,fade.value, notWord.isOn, repeatWord.isOn};
        RaiseEventOptions raiseEventOptions = new RaiseEventOptions();
        raiseEventOptions.Receivers = ReceiverGroup.Others;
        PhotonNetwork.RaiseEvent(UpdateSettingsTextEvent, content, raiseEventOptions,SendOptions.SendReliable);
    }
    private void SendStartingTextEvent()
    {
        RaiseEventOptions raiseEventOptions = new RaiseEventOptions();
        raiseEventOptions.Receivers = ReceiverGroup.Others;
        PhotonNetwork.RaiseEvent(UpdateStartingTextEvent, null, raiseEventOptions,SendOptions.SendReliable);
    }
    public void OnEvent(EventData photonEvent){
        byte eventCode = photonEvent.Code;
        if(eventCode == UpdateSettingsTextEvent){
            object [] data = (object[])photonEvent.CustomData;
            // Slider values arrive as floats: time 0 or 1 shows 3 or 4, anything else 5. Fade 0
            // shows On, anything else Off.
            if((float)data[0] == 0) threeFive.text = "3";
            else if((float)data[0] == 1) threeFive.text = "4";
            else threeFive.text = "5";
            if((float)data[1] == 0) onOff.text = "On";
            else  onOff.text = "Off";
            
            // Each rule label is visible only while the master has that rule on.
            if((bool)data[2]) notWordLabel.gameObject.SetActive(true); 
            else notWordLabel.gameObject.SetActive(false); 
            
            if((bool)data[3]) repeatWordLabel.gameObject.SetActive(true); 
            else repeatWordLabel.gameObject.SetActive(false);
        }
        if(eventCode == UpdateStartingTextEvent){
            //clientside only
            startButtonText.text = "Loading..";
        }
    }

    public override void OnEnable()
    {
        base.OnEnable();
        PhotonNetwork.AddCallbackTarget(this);
    }

    public override void OnDisable()
    {
        base.OnDisable();
        PhotonNetwork.RemoveCallbackTarget(this);
    }

    public void OnClick_CreateRoom()
    {
        Debug.Log("clicked create room");
        // Nothing happens until connected or while the name is empty; an existing room with that
        // name is joined instead.
        if (!PhotonNetwork.IsConnected)
            return;

        Debug.Log("supposed to create room");


        RoomOptions options = new RoomOptions();

        options.MaxPlayers = 2;

        if(!string.IsNullOrEmpty(_roomName.text))
            PhotonNetwork.JoinOrCreateRoom(_roomName.text, options, TypedLobby.Default);
    }

    /// <summary>
    /// The label changes on any client. Only the master tells the other client, hands over the
    /// settings, closes and hides the room, and loads the game a second later.
    /// </summary>
    public void OnClick_StartGame(){
        startButtonText.text = "Loading..";
        if(PhotonNetwork.IsMasterClient){
            SendStartingTextEvent();
            PhotonNetwork.SetPlayerCustomProperties(_settings);
            PhotonNetwork.CurrentRoom.IsOpen = false;
            PhotonNetwork.CurrentRoom.IsVisible = false;
            StartCoroutine(WaitForThen(1,LoadGame));
        }
    }

    void LoadGame(){
        PhotonNetwork.LoadLevel(1);
    }

    public void OnClick_LeaveRoom()
    {
        Debug.Log("left room");
        PhotonNetwork.LeaveRoom();
        inRoomCanvas.SetActive(false);
    }


    public override void OnCreatedRoom()
    {
        Debug.Log("created room successfully.", this);

        inRoomCanvas.SetActive(true);

        // Only the creator gets the setting controls and the Start label.
        if(PhotonNetwork.IsMasterClient){

           time.gameObject.SetActive(true);
           fade.gameObject.SetActive(true);
           notWord.transform.GetChild(0).gameObject.SetActive(true);
           repeatWord.transform.GetChild(0).gameObject.SetActive(true);
           startButtonText.text = "Start";
        }
    }

    public override void OnCreateRoomFailed(short returnCode, string message)
    {
        Debug.Log("created room failed." + message, this);
    }

    public override void OnRoomListUpdate(List<RoomInfo> roomList)
    {
        Debug.Log("update room list "+ roomList.Count.ToString());
        // The update holds only the rooms that changed, so the other rows stay.
        foreach (var info in roomList)
        {
            int index = _listings.FindIndex(x => x.RoomInfo.Name == info.Name);
            if (info.RemovedFromList)
            {
                Debug.Log("rooms removed? ");
                if (index != -1)
                {
                    Destroy(_listings[index].gameObject);
                    _listings.RemoveAt(index);
                }
            }
            else if (index != -1)
            {
                _listings[index].SetRoomInfo(info);
            }
            else
            {
                Debug.Log("should inst rooms ");
                RoomListing listing = Instantiate(roomListing, content);
                if (listing != null)
                {
                    listing.SetRoomInfo(info);
                    _listings.Add(listing);
                }
            }
        }
    }

    private void AddPlayerListing(Player player)
    {
        // Each row goes under playerContent and is kept so it can be removed when its player
        // leaves.
        PlayerListing listing = Instantiate(playerListing, playerContent);
        if (listing != null)
        {
            listing.SetPlayerInfo(player);
            _playerListings.Add(listing);
        }
    }

    public override void OnPlayerEnteredRoom(Player newPlayer)
    {
        AddPlayerListing(newPlayer);
    }

    public override void OnPlayerLeftRoom(Player otherPlayer)
    {
        // Rows are found by their Player reference; a player without a row is ignored.
        int index = _playerListings.FindIndex(x => x.Player == otherPlayer);
        if (index != -1)
        {
            Destroy(_playerListings[index].gameObject);
            _playerListings.RemoveAt(index);
        }
    }

    /// <summary>
    /// Old rows are destroyed and the list is rebuilt from all room players, this client included.
    /// </summary>
    public override void OnJoinedRoom()
    {
        Debug.Log("joined room successfully.", this);

        inRoomCanvas.SetActive(true);
        foreach (Transform trans in playerContent)
        {
            Destroy(trans.gameObject);
        }

        foreach (KeyValuePair<int, Player> kvp in PhotonNetwork.CurrentRoom.Players)
        {
            AddPlayerListing(kvp.Value);
        }
    }

    /// <summary>
    /// Slider positions 0, 1 and anything above map to 180, 240 and 300 seconds, stored as ints
    /// that Play unboxes as int.
    /// </summary>
    public void SlidTime(){
        if(PhotonNetwork.IsMasterClient){
            if(time.value == 0){
                threeFive.text = "3";
                _settings["time"] = 180;
            }
            else if(time.value == 1){
                threeFive.text = "4";
                _settings["time"] = 240;
            }
            else{
                threeFive.text = "5";
                _settings["time"] = 300;
            }
            SendUpdateSettingsTextEvent();
        }
    }

    /// <summary>
    /// Position 0 means On and is stored as 0; Play turns fading off only for 1.
    /// </summary>
    public void SlidFade(){
        if(PhotonNetwork.IsMasterClient){
            if(fade.value == 0){
                onOff.text = "On";
                _settings["fade"] = 0;
            }
            else{
                onOff.text = "Off";
                _settings["fade"] = 1;
            }
            SendUpdateSettingsTextEvent();
        }
    }

    /// <summary>
    /// Stored as bools, which Play casts directly.
    /// </summary>
    void ToggleValueChanged(Toggle change){
        if(change == notWord)   _settings["word"] = notWord.isOn;
        if(change == repeatWord)   _settings["repeat"] = repeatWord.isOn;
        SendUpdateSettingsTextEvent();

    }
    /// <summary>
    /// The cast throws when word is absent.
    /// </summary>
    void DebugLog(){
        Debug.Log("word pure "+PhotonNetwork.LocalPlayer.CustomProperties["word"]?.ToString());
        Debug.Log("repeat pure "+PhotonNetwork.LocalPlayer.CustomProperties["repeat"]?.ToString());
        bool test = (bool)PhotonNetwork.LocalPlayer.CustomProperties["word"];
        Debug.Log("testing "+test.ToString());


    }

    /// <summary>
    /// Waits the given seconds, then calls the action once; used to delay LoadGame.
    /// </summary>
    IEnumerator WaitForThen(float time, Action getMethod){
        yield return new WaitForSeconds(time);
        getMethod();
    }
}
