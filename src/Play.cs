/*
 * Runs a two-player word duel over Photon in which players take turns entering dictionary words
 * while forbidden letters pile up. The master reads the lobby settings from its own player
 * properties, sends them to the other client and puts a shared start time into the room
 * properties. Both clients run a three-second countdown from that time in Update. After the
 * countdown the master takes the first turn and draws a random taboo letter every fifteen seconds
 * for all clients. A valid word ends the turn and sends the remaining clock and the word to the
 * opponent, whose OnEvent starts their turn.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using ExitGames.Client.Photon;

public class Play : MonoBehaviourPunCallbacks, IOnEventCallback
{
    /// <summary>
    /// Photon event codes; they differ from the codes 2 and 3 used by Rooms, so the OnEvent
    /// handlers can tell every event apart.
    /// </summary>
    public const byte AddTabooLetterEvent = 1;

    public const byte UpdateSettingsEvent = 4;

    public const byte PassTimeAndWordEvent = 5;

    public const byte GameOverEvent = 6;
    /// <summary>
    /// Keyed by the first tab-separated column of each dictionary line; WordCheck only tests
    /// whether a lower-case key is present.
    /// </summary>
    Dictionary<string, string> dictionary = new Dictionary<string, string>();

    string _vowels = "AEIOU";

    /// <summary>
    /// Letters already made taboo, in draw order; any of them in a submitted word ends the game.
    /// </summary>
    string _tabooCollection = "";

    /// <summary>
    /// Letters that can still be drawn. AddTaboo removes each drawn letter, and the master also
    /// drops every vowel once only one is left.
    /// </summary>
    string _alphabetCollection = "QWERTYUIOPASDFGHJKLZXCVBNM";

    string _currentWord = "";

    /// <summary>
    /// Seconds left on each clock at the start of a turn. The own value is lowered only when a
    /// valid word ends a turn; the display counts down live from it.
    /// </summary>
    float _myTimer = 180;
    float _oppTimer = 180;

    bool _fade = true;

    /// <summary>
    /// When a rule is off, an unknown or repeated word is only rejected and the turn goes on.
    /// </summary>
    bool _gameOverOnNotWord = true;
    bool _gameOverOnRepeatWord = true;

    float _secondsCounter = 3;

    float _fadeDuration = 10;

    /// <summary>
    /// Every word played by either side, for the repeat rule; opponent words arrive through
    /// PassTimeAndWordEvent.
    /// </summary>
    HashSet<string> _words = new HashSet<string>();

    bool _gameOver = false;

    public GameObject scrollview;
    public GameObject textPrefab;

    public Text[] alphabet;
    public Text myTimerText;
    public Text oppTimerText;
    public Text countdown;

    public Button redButton;
    public Button whiteButton;

    /// <summary>
    /// Phases read in Update: nothing runs until startTimer is set, then the countdown runs, then
    /// the repeating taboo interval.
    /// </summary>
    bool startTimer = false;
    bool _tabooCounter = false;
    bool _countDown = true;

    /// <summary>
    /// At most one of the two clock flags is set at any time. The countdown end sets one, a valid
    /// word or a received word swaps them, and game over clears both.
    /// </summary>
    bool _isMyTurn = false;
    bool _runMyTimer = false;
    bool _runOppTimer = false;

    public GameObject gameOverPanel;

    public Text gameOverReason;

    public InputField inputField;

    /// <summary>
    /// Time on Photon's synchronized clock. It holds the shared game start first, then is reset at
    /// the countdown end and after each taboo draw.
    /// </summary>
    double timerIncrementValue;
    double startTime;

    ExitGames.Client.Photon.Hashtable CustomeValue;

    /// <summary>
    /// Photon times at which the own and the opponent's clock began running for the current turn.
    /// </summary>
    private double _myTimerStartTime;
    private double _oppTimerStartTime;

    /// <summary>
    /// Elapsed seconds of whichever clock is running. Because only one runs at a time, a word
    /// submitted on Return reads the own turn's elapsed time from the previous frame.
    /// </summary>
    private double _myTimerIncrementValue;

    void Awake()
    {   
        // Every nonempty line must contain a tab and a key not seen before, or building the
        // dictionary throws. Both kinds of line break split lines, and empty pieces are dropped.
        TextAsset filedata = Resources.Load<TextAsset>("dictionary");
        string[] data = filedata.text.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
        dictionary = data.Select(item => item.Split('\t')).ToDictionary(s => s[0], s => s[1]);
    }

    void Start()
    {   
        // Only the master reads the settings, because Rooms writes them to the master's player
        // properties. Absent keys keep the defaults above.
        if(PhotonNetwork.IsMasterClient){
            if (PhotonNetwork.LocalPlayer.CustomProperties["time"] != null){
                // The lobby stores time as an int (180, 240 or 300), so the unboxing cast must be to
                // int and not to float.
                _myTimer = (int)PhotonNetwork.LocalPlayer.CustomProperties["time"];
                Debug.Log("mytimer " + _myTimer.ToString());
                _oppTimer = (int)PhotonNetwork.LocalPlayer.CustomProperties["time"];
            }

            // A fade value of 1 is the lobby's Off position.
            if (PhotonNetwork.LocalPlayer.CustomProperties["fade"] != null){
                if((int)PhotonNetwork.LocalPlayer.CustomProperties["fade"] == 1)
                    _fade = false;
            }

            if (PhotonNetwork.LocalPlayer.CustomProperties["word"] != null){
                _gameOverOnNotWord = (bool)PhotonNetwork.LocalPlayer.CustomProperties["word"];
            }

            if (PhotonNetwork.LocalPlayer.CustomProperties["repeat"] != null){
                _gameOverOnRepeatWord = (bool)PhotonNetwork.LocalPlayer.CustomProperties["repeat"];
            }

            SendUpdateSettingsEvent();

        }

        // Both clients measure the countdown from this one value on the synchronized clock. The
        // other client polls for it one second after Start.
        if(PhotonNetwork.IsMasterClient){

            CustomeValue = new ExitGames.Client.Photon.Hashtable();

            startTime = PhotonNetwork.Time;
            
            startTimer = true;

            CustomeValue.Add("StartTime", startTime);

            PhotonNetwork.CurrentRoom.SetCustomProperties(CustomeValue);
        }
        
        else{
            StartCoroutine(WaitForThen(1, SetStartTimeNotMaster));
        }

        // Shows whole minutes only, e.g. 240 seconds gives 04:00.000; the countdown shows 03.000.
        myTimerText.text = string.Format("{0:00}:{1:00}.{2:000}",_myTimer / 60, 0, 0);
        oppTimerText.text = string.Format("{0:00}:{1:00}.{2:000}",_oppTimer / 60, 0, 0);
        countdown.text = string.Format(("{0:00}.{1:000}"),_secondsCounter, 0);

        // Typed characters are stored upper-case, matching the letters in the taboo and alphabet
        // strings.
        inputField.onValidateInput += (string s, int i, char c) => char.ToUpper(c);
        inputField.ActivateInputField();
    }

    void SetStartTimeNotMaster(){
        // On a slow connection the master's start time may not be here yet: look again a second later.
        if(PhotonNetwork.CurrentRoom.CustomProperties["StartTime"] == null){
            StartCoroutine(WaitForThen(1, SetStartTimeNotMaster));
            return;
        }
        startTime = double.Parse(PhotonNetwork.CurrentRoom.CustomProperties["StartTime"].ToString());
        startTimer = true;
    }

    void Update()
    {   
    // Return submits only on the own turn with a nonempty field. After game over, any entry is
    // passed on without checks.
    if (Input.GetKeyUp(KeyCode.Return))
    {
        if(_isMyTurn && inputField.text != ""){
        _currentWord = inputField.text;
        // Cleared before the checks so a second Return cannot submit again; a rejected word sets
        // it back.
        _isMyTurn = false;
        TapYourSubmitFunction();
        }
        else if(_gameOver)
        {
            _currentWord = inputField.text;
            TapYourSubmitFunction();
        }
    }

        if(!startTimer) return;

        timerIncrementValue = PhotonNetwork.Time - startTime;

        //actual start of game.

        if(_countDown){
            
            // Example: 0.75 s after the start, 2.25 s remain, so seconds is 2 and milliseconds is
            // 2250 % 1000 = 250, shown as 02.250.
            if(timerIncrementValue <= _secondsCounter){
                int seconds = (int)(_secondsCounter - timerIncrementValue);
                seconds %= 60;

                float milliseconds = (float)(_secondsCounter - timerIncrementValue) * 1000;
                milliseconds %= 1000;
                countdown.text = string.Format(("{0:00}.{1:000}"),seconds, milliseconds);
            }
            else{
                // The taboo interval starts now. The master takes the first turn, while the other
                // client runs the opponent's clock.
                _tabooCounter = true;
                startTime = PhotonNetwork.Time;
                _countDown = false;

                if(PhotonNetwork.IsMasterClient){
                    _isMyTurn = true;
                    _runMyTimer = true;
                    _myTimerStartTime = PhotonNetwork.Time;
                }
                else{
                    _runOppTimer = true;
                    _oppTimerStartTime = PhotonNetwork.Time;
                }
            }

        }

        if(_tabooCounter){
        timerIncrementValue = PhotonNetwork.Time - startTime;
        // A 15-second interval; each client shows its own count, but only the master draws.
        if(timerIncrementValue < 15)
        {
            int seconds = (int) (15 - timerIncrementValue);
            seconds %= 60;

            float milliseconds = (float) (15 - timerIncrementValue) * 1000;
            milliseconds %= 1000;
            countdown.text = string.Format(("{0:00}.{1:000}"),seconds, milliseconds);
        }
        else{
            if(PhotonNetwork.IsMasterClient){
                // With one vowel left, all vowels leave the pool so that vowel is never made
                // taboo. For example, if only E remains, every later draw is a consonant.
                int count = _alphabetCollection.Count(c => IsVowel(c));
                if(count == 1)
                {
                    var vowels = new[] {"A", "E", "I", "O", "U"};
                    foreach(var item in vowels)
                    {
                        _alphabetCollection = _alphabetCollection.Replace(item, string.Empty);
                    }
                }
                // Once no letter is left to draw, the interval restarts with no new letter.
                if(_alphabetCollection != ""){
                    // The int Range excludes its upper bound, so any pool index can come out. The
                    // event reaches the master too, whose AddTaboo removes the letter.
                    string randTaboo = _alphabetCollection[UnityEngine.Random.Range(0, _alphabetCollection.Length)].ToString();
                    SendAddTabooLetterEvent(randTaboo);
                }
            }
            // Restarts the interval on each client, even when nothing was drawn.
            startTime = PhotonNetwork.Time;
        }
        }

        if(_runMyTimer)
        {
            // Remaining time is the turn-start value minus elapsed time. For example, 167.5 s
            // gives minutes 2, seconds 47 and milliseconds 500, shown as 02:47.500.
            _myTimerIncrementValue = PhotonNetwork.Time - _myTimerStartTime;
            if(_myTimer - _myTimerIncrementValue > 0){
                int seconds = (int) (_myTimer - _myTimerIncrementValue);
                int minutes =  seconds/ 60;
                seconds %= 60;

                float milliseconds = (float) (_myTimer - _myTimerIncrementValue) * 1000;
                milliseconds %= 1000;
                myTimerText.text = string.Format(("{0:00}:{1:00}.{2:000}"),minutes, seconds, milliseconds);

                // Held at the current time while the own clock runs, so the opponent's clock
                // counts from the moment the turn passes.
                _oppTimerStartTime = PhotonNetwork.Time;
            }
            else{
                // EndGameYourFault does not set _gameOver, so it is set here.
                _runMyTimer = false;
                _isMyTurn = false;
                _gameOver = true;
                EndGameYourFault("ran out of time");
            }
        }

        if(_runOppTimer)
        {
            // There is no end check for this clock here. When the opponent's time runs out, their
            // client ends the game and GameOverEvent arrives.
            _myTimerIncrementValue = PhotonNetwork.Time - _oppTimerStartTime;
            int seconds = (int) (_oppTimer - _myTimerIncrementValue);
            int minutes = seconds / 60;
            seconds %= 60;

            float milliseconds = (float) (_oppTimer - _myTimerIncrementValue) * 1000;
            milliseconds %= 1000;
            oppTimerText.text = string.Format(("{0:00}:{1:00}.{2:000}"),minutes, seconds, milliseconds);
            
        }
        
    }
    /// <summary>
    /// The receiver stops the opponent clock at this value and starts its own turn unless its game
    /// is over.
    /// </summary>
    private void SendPassTimeAndWordEvent()
    {
        object[] content =  new object[]{_myTimer,_currentWord };
        RaiseEventOptions raiseEventOptions = new RaiseEventOptions();
        raiseEventOptions.Receivers = ReceiverGroup.Others;
        PhotonNetwork.RaiseEvent(PassTimeAndWordEvent, content, raiseEventOptions,SendOptions.SendReliable);
    }
    /// <summary>
    /// The receiver shows this text after the word Opponent.
    /// </summary>
    private void SendGameOverEvent(string reason)
    {
        RaiseEventOptions raiseEventOptions = new RaiseEventOptions();
        raiseEventOptions.Receivers = ReceiverGroup.Others;
        PhotonNetwork.RaiseEvent(GameOverEvent, reason, raiseEventOptions,SendOptions.SendReliable);
    }
    /// <summary>
    /// The order must match the reads in OnEvent: time as a float, fade, the not-word rule, then
    /// the repeat rule.
    /// </summary>
    private void SendUpdateSettingsEvent()
    {
        object[] content =  new object[]{_myTimer,_fade,_gameOverOnNotWord,_gameOverOnRepeatWord };
        RaiseEventOptions raiseEventOptions = new RaiseEventOptions();
        raiseEventOptions.Receivers = ReceiverGroup.Others;
        PhotonNetwork.RaiseEvent(UpdateSettingsEvent, content, raiseEventOptions,SendOptions.SendReliable);
    }
    /// <summary>
    /// Sent to all clients, including the sender, so the master adds the letter through the same
    /// OnEvent path.
    /// </summary>
    private void SendAddTabooLetterEvent(string character)
    {
        RaiseEventOptions raiseEventOptions = new RaiseEventOptions();
        raiseEventOptions.Receivers = ReceiverGroup.All;
        PhotonNetwork.RaiseEvent(AddTabooLetterEvent, character, raiseEventOptions,SendOptions.SendReliable);
    }

    public void OnEvent(EventData photonEvent){
        byte eventCode = photonEvent.Code;

        if(eventCode == AddTabooLetterEvent){
        string newTaboo = (string) photonEvent.CustomData;

        AddTaboo(newTaboo);
        }
        if(eventCode == UpdateSettingsEvent){

        object[] data = (object[])photonEvent.CustomData;
        // The master sent _myTimer, which is already a float, so both clocks start from the same
        // value.
        _myTimer = (float)data[0];
        _oppTimer = (float)data[0];
        Debug.Log("timer from dl "+ ((float)data[0]).ToString());
        _fade = (bool)data[1];
        _gameOverOnNotWord = (bool)data[2];
        _gameOverOnRepeatWord = (bool)data[3];


        myTimerText.text = string.Format("{0:00}:{1:00}.{2:000}",_myTimer / 60, 0, 0);
        oppTimerText.text = string.Format("{0:00}:{1:00}.{2:000}",_oppTimer / 60, 0, 0);
        }
        if(eventCode == PassTimeAndWordEvent){
        // While the game runs, a received word hands the turn over. The opponent clock stops at
        // the time they sent, the word is listed and recorded, and the own clock starts.
        if(!_gameOver)
        {
        Debug.Log("time and word received");
        _runOppTimer =false;
        object[] data = (object[])photonEvent.CustomData;

        _oppTimer = (float)data[0];
        Debug.Log("opptime "+ _oppTimer.ToString());

        int seconds = (int) _oppTimer;
        int minutes =  seconds/ 60;
        seconds %= 60;
        float milliseconds = _oppTimer * 1000;
        milliseconds %= 1000;
        oppTimerText.text = string.Format(("{0:00}:{1:00}.{2:000}"),minutes, seconds, milliseconds);

        GameObject node = Instantiate(textPrefab);
        node.GetComponent<Text>().text = (string) data[1];
        node.transform.SetParent(scrollview.transform);

        _words.Add((string) data[1]);

        Debug.Log("opptime "+(string) data[1]);

        StartMyTurn();

        }
        else{
        // After game over the word is only listed and recorded; no turn starts.
        object[] data = (object[])photonEvent.CustomData;
        GameObject node = Instantiate(textPrefab);
        node.GetComponent<Text>().text = (string) data[1];
        node.transform.SetParent(scrollview.transform);

        _words.Add((string) data[1]);
        }
        }

        if(eventCode == GameOverEvent){
        string reason = (string) photonEvent.CustomData;

        EndGameOppFault(reason);
        }
    }

    /// <summary>
    /// Registration lets OnEvent receive raised events; OnDisable undoes it.
    /// </summary>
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

    /// <summary>
    /// Calls the action once after the given number of seconds; used to retry reading the start
    /// time.
    /// </summary>
    IEnumerator WaitForThen(float time, Action getMethod){
        yield return new WaitForSeconds(time);
        getMethod();
    }

    /// <summary>
    /// Stops both clocks, tells the opponent and shows the reason; callers set _gameOver
    /// themselves.
    /// </summary>
    void EndGameYourFault(string reason){
        _runMyTimer = _runOppTimer = false;
        SendGameOverEvent(reason);
        gameOverPanel.SetActive(true);
        gameOverReason.text = "You " + reason;
    }

    /// <summary>
    /// Runs on GameOverEvent from the other client, so nothing is sent back.
    /// </summary>
    void EndGameOppFault(string reason){
        _runMyTimer = _runOppTimer = false;
        _gameOver = true;
        gameOverPanel.SetActive(true);
        gameOverReason.text = "Opponent " + reason;
    }

    bool IsVowel(char c) => _vowels.Contains(c);

    /// <summary>
    /// Input is upper-case, so it is lowered to match the keys; only the key's presence counts.
    /// </summary>
    bool WordCheck(){
        return dictionary.TryGetValue(_currentWord.ToLower(), out _);
    }

    /// <summary>
    /// Runs on each client for every drawn letter. The letter leaves the pool and joins the taboo
    /// set. The matching keyboard letters turn red and, if fading is on, fade back to white.
    /// </summary>
    void AddTaboo(string randTaboo){
        _alphabetCollection = _alphabetCollection.Replace(randTaboo, "");

        _tabooCollection += randTaboo;

        for(int i = 0; i < alphabet.Length; i++){
        if(alphabet[i].text == randTaboo){
            alphabet[i].color = Color.red;
            if(_fade){
            StartCoroutine(FadeLetter(alphabet[i]));
            }
        }
        }
    }
    /// <summary>
    /// Blends toward white by elapsed/_fadeDuration each frame; after 5 of 10 seconds the colour is
    /// halfway.
    /// </summary>
    IEnumerator FadeLetter(Text letter){
        Color initialColor = letter.color;
        Color targetColor = Color.white;
        
        float elapsedTime = 0;

        while (elapsedTime < _fadeDuration){
            elapsedTime += Time.deltaTime;
            letter.color = Color.Lerp(initialColor, targetColor, elapsedTime / _fadeDuration);
            yield return null;
        }
    }
    char Val(char c)
    {
        c = char.ToUpper(c);
        return char.IsLetter(c) ? c : '\0';
    }
    /// <summary>
    /// Checks taboo letters, then the history, then the dictionary. The field is cleared and
    /// refocused first so it is ready whatever the outcome.
    /// </summary>
    void TapYourSubmitFunction()
    {

        inputField.Select();
        inputField.text = "";
        inputField.ActivateInputField();

    if(!_gameOver){
        if(_tabooCollection != ""){
            // A single taboo letter in the word is enough to end the game.
            var count = _currentWord.Count(c => _tabooCollection.Contains(c));
            if(count >= 1){
                    EndGameYourFault("used a taboo letter");
                    _gameOver = true;
            }
        }

        bool repeatedYourWord = false;
        // A repeated word is always rejected. It ends the game only under the repeat rule, and it
        // keeps the not-word rule from firing as well.
        if(!_gameOver && _words.Count > 0){
            if(_words.Contains(_currentWord)){
                repeatedYourWord = true;
                if(_gameOverOnRepeatWord){
                    Debug.Log("repeat");
                    EndGameYourFault("used a word in history");
                    _gameOver = true;
                }
            }
        }

        if(WordCheck() && !repeatedYourWord)
        {   
            if(!_gameOver){
            _runMyTimer = false;
            _runOppTimer = true;
            // Charges the turn's elapsed time: 180 s minus 12.5 s leaves 167.5 s, which is sent to
            // the opponent.
            _myTimer = (float)(_myTimer - _myTimerIncrementValue);
            SendPassTimeAndWordEvent();

            GameObject node = Instantiate(textPrefab); 
            node.GetComponent<Text>().text = _currentWord;
            node.transform.SetParent(scrollview.transform);

            _words.Add(_currentWord);
            }
        }
        else if(!_gameOver){
            // A rejected word returns the turn, and the own clock keeps running.
            _isMyTurn = true;
            Debug.Log("word not found");
            if(_gameOverOnNotWord && !repeatedYourWord){
                EndGameYourFault("used a word not found in dictionary");
                _gameOver = true;
            }
        }
        }
        else{
            // After game over, words skip every check but are still sent and recorded.
            SendPassTimeAndWordEvent();

            GameObject node = Instantiate(textPrefab);
            node.GetComponent<Text>().text = _currentWord;
            node.transform.SetParent(scrollview.transform);

            _words.Add(_currentWord);
        }
    }

    /// <summary>
    /// Starts the own clock from now with the time left by the last valid word.
    /// </summary>
    void StartMyTurn(){
        _isMyTurn = true;
        _runMyTimer = true;
        _myTimerStartTime = PhotonNetwork.Time;
    }
}
