/*
 * Drives two or three copies of the game through a Host with text commands such as "A type r1" or
 * "wait 1.1", and checks the lines it reports back, each prefixed by a copy letter. Room has A
 * name and create room r1, then has B join it and applies any settings. Match builds on Room and
 * also starts the game and waits out the loading and countdown. Show reads the current screens,
 * and Players and Reasons filter its lines. Every test uses the one Host field, and a test that
 * needs a third copy replaces it.
 */
using System;
using System.IO;
using System.Linq;
using Photon.Pun;
using Xunit;

// Both copies share the engine's and the server's state in this process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class GameTests
{
    Host _host = new Host();

    /// <summary>
    /// Each command's reply is split on newlines with blank lines dropped, and all replies are
    /// joined in command order, so a command that prints nothing adds nothing.
    /// </summary>
    string[] Do(params string[] commands) => commands.SelectMany(c => _host.Do(c).Split('\n', StringSplitOptions.RemoveEmptyEntries)).ToArray();

    string[] Show() => Do("show");

    /// <summary>
    /// Substring(10) strips the copy letter, a space and "Player: ", so "A Player: x" becomes "x";
    /// this assumes a one-letter copy name.
    /// </summary>
    string[] Players(string copy) => Show().Where(l => l.StartsWith(copy + " Player: ")).Select(l => l.Substring(10)).ToArray();

    /// <summary>
    /// Settings run after B has joined, so both copies are in the room when they apply.
    /// </summary>
    void Room(params string[] settings) => Do(new[] { "A type r1", "A create", "B join r1" }.Concat(settings).ToArray());

    /// <summary>The match, after the countdown: the master's turn.</summary>
    void Match(params string[] settings)
    {
        Room(settings);
        // The first wait covers the one-second load, and the second covers the countdown, which
        // starts from 03.000.
        Do("A start", "wait 1.1", "wait 3.1");
    }

    string[] Reasons() => Show().Where(l => l.Contains(" Reason: ")).ToArray();

    [Fact]
    public void CreateOpensTheRoomForTheMasterAndListsItForTheOther()
    {
        // Without a typed name, create is expected to open nothing: A gets no start button and B
        // lists no room.
        Do("A create");
        Assert.DoesNotContain("A Start: Start", Show());
        Assert.DoesNotContain(Show(), l => l.StartsWith("B Room: "));

        Do("A type r1", "A create");
        var screen = Show();
        Assert.Contains("A Start: Start", screen);
        Assert.Contains("A NotWord: on", screen);
        Assert.Single(Players("A"));
        Assert.Contains("B Room: 2, r1", screen);
    }

    [Fact]
    public void ARoomThatChangesLeavesTheOtherRowsListed()
    {
        // A third copy, C, lets one room close while r1 stays listed for B.
        _host = new Host("ABC");
        Do("A type r1", "A create", "C type r2", "C create");
        Assert.Equal(new[] { "B Room: 2, r1", "B Room: 2, r2" }, Show().Where(l => l.StartsWith("B Room: ")));
        Do("C leave");
        Assert.Equal(new[] { "B Room: 2, r1" }, Show().Where(l => l.StartsWith("B Room: ")));
    }

    [Fact]
    public void JoinListsBothPlayersOnBothScreens()
    {
        Room();
        Assert.Equal(2, Players("A").Distinct().Count());
        Assert.Equal(Players("A"), Players("B"));
        Assert.Contains("B Start: ...", Show());
    }

    [Fact]
    public void LeaveDropsTheLeaverAndShowsTheRoomListAgain()
    {
        Room();
        var a = Players("A");
        Do("B leave");
        // A keeps only the first of the two players it listed before B left.
        Assert.Equal(a.Take(1), Players("A"));
        Assert.Single(Show(), "B Room: 2, r1");
        Assert.Empty(Players("B"));
    }

    [Fact]
    public void OnlyTheMasterChoosesTheSettingsAndTheOtherSeesThem()
    {
        // A's time value adds to three minutes: 1 shows 4 on B, and later tests show 2 as 05:00
        // and 0 as three minutes. A fade value of 1 shows as Off.
        Room("A time 1", "A fade 1", "A word off");
        var screen = Show();
        Assert.Contains("B Minutes: 4", screen);
        Assert.Contains("B Fading: Off", screen);
        Assert.DoesNotContain("B NotWordLabel: Game over on a non-word", screen);
        Assert.Contains("B RepeatWordLabel: Game over on a repeated word", screen);
        // B gets the one-line reply "not on the screen" when it tries to use the master's
        // controls.
        Assert.Equal(new[] { "not on the screen" }, Do("B time 2"));
        Assert.Equal(new[] { "not on the screen" }, Do("B word on"));
    }

    [Fact]
    public void StartLoadsTheMatchOnBothASecondLater()
    {
        Room("A time 2");
        Do("A start");
        Assert.Contains("A Start: Loading..", Show());
        Assert.Contains("B Start: Loading..", Show());
        Do("wait 1.1");
        Assert.Contains("A MyClock: 05:00.000", Show());
        Assert.Contains("B OpponentClock: 05:00.000", Show());

        // The master's start time reaches the other copy more than a second late.
        var properties = PhotonNetwork.CurrentRoom.CustomProperties;
        var startTime = properties["StartTime"];
        properties.Remove("StartTime");
        Do("wait 1");
        properties["StartTime"] = startTime;
        Do("wait 4");
        // After four more seconds, B must not be showing 03.000, so a late start time must not
        // restart B's countdown from the top.
        Assert.DoesNotContain("B Countdown: 03.000", Show());
    }

    [Fact]
    public void AWordInTurnPassesTheTurnAndTheClocks()
    {
        Match();
        // Out of turn, B's word and A's empty entry are both expected to be ignored.
        Do("B type dog", "B enter", "A enter");
        Assert.DoesNotContain(Show(), l => l.Contains("Word: "));

        Do("A type cat", "A enter", "wait 1");
        var screen = Show();
        Assert.Contains("A Word: CAT", screen);
        Assert.Contains("B Word: CAT", screen);
        // Substring(11) strips "A MyClock: ". A's clock must have moved during its turn, and B's
        // opponent clock must show that exact value.
        var aTime = screen.Single(l => l.StartsWith("A MyClock: ")).Substring(11);
        Assert.NotEqual("03:00.000", aTime);
        Assert.Contains("B OpponentClock: " + aTime, screen);
        Assert.DoesNotContain("B MyClock: 03:00.000", screen);

        // The dog that B typed earlier stayed in its box and is sent now that it is B's turn.
        Do("B enter");
        Assert.Contains("A Word: DOG", Show());
    }

    [Theory]
    [InlineData("0", false)]
    [InlineData("1", true)]
    public void EveryFifteenSecondsALetterTurnsRedOnBothAndFadesWhenSet(string fade, bool staysRed)
    {
        Match("A fade " + fade);
        // At 12 seconds there is no red letter yet; at 15.1 seconds there is exactly one, shown on
        // each copy.
        Do("wait 12");
        Assert.DoesNotContain(Show(), l => l.Contains("Letter"));
        Do("wait 3.1");
        var letters = Show().Where(l => l.Contains("Letter")).ToArray();
        Assert.Equal(2, letters.Length);
        // Character 9 comes right after "A Letter ".
        var letter = letters[0].Substring(9, 1);
        Assert.StartsWith("B Letter " + letter + ": 1.00,0.0", letters[1]);
        // Ten seconds on, fade 1 (Fading Off) keeps the letter red, while fade 0 removes it on
        // both copies.
        Do("wait 10.1");
        Assert.Equal(staysRed, Show().Contains("A Letter " + letter + ": 1.00,0.00,0.00"));
        Assert.Equal(staysRed, Show().Any(l => l.StartsWith("B Letter " + letter)));

        // Picks the first word in the dictionary's first tab-separated column that contains the
        // red letter, lowercased to match.
        var word = File.ReadLines(Path.Combine(AppContext.BaseDirectory, "Resources", "dictionary.txt"))
            .Select(l => l.Split('\t')[0]).First(w => w.Contains(letter.ToLower()));
        Do("A type " + word, "A enter");
        Assert.Equal(new[] { "A Reason: You used a taboo letter", "B Reason: Opponent used a taboo letter" }, Reasons());
    }

    [Theory]
    [InlineData("on")]
    [InlineData("off")]
    public void ANonWordEndsTheMatchOnlyWhenSet(string setting)
    {
        Match("A word " + setting);
        Do("A type xqz", "A enter");
        if (setting == "off")
        {
            Assert.Empty(Reasons());
            Do("A type cat", "A enter");
            Assert.Contains("B Word: CAT", Show());
            return;
        }
        Assert.Equal(new[] { "A Reason: You used a word not found in dictionary", "B Reason: Opponent used a word not found in dictionary" }, Reasons());
        Assert.DoesNotContain(Show(), l => l.Contains("Word: "));

        // The match stays over: no clock runs out later, and words are still shared, once.
        Do("wait 181");
        Assert.Equal(new[] { "A Reason: You used a word not found in dictionary", "B Reason: Opponent used a word not found in dictionary" }, Reasons());
        Do("B type dog", "B enter", "A type cat", "A enter");
        var screen = Show();
        // Two lines per word, one for each copy, means words sent after the end are shared but not
        // doubled.
        Assert.Equal(2, screen.Count(l => l.EndsWith(" Word: DOG")));
        Assert.Equal(2, screen.Count(l => l.EndsWith(" Word: CAT")));
    }

    [Theory]
    [InlineData("on")]
    [InlineData("off")]
    public void ARepeatedWordEndsTheMatchOnlyWhenSetAndIsNeverTaken(string setting)
    {
        Match("A repeat " + setting);
        Do("A type cat", "A enter", "B type cat", "B enter");
        if (setting == "off")
        {
            Assert.Empty(Reasons());
            // With repeats off, B's cat is not taken, so A still shows one CAT and it stays B's
            // turn.
            Assert.Single(Show(), "A Word: CAT");
            Do("B type dog", "B enter");
            Assert.Contains("A Word: DOG", Show());
            return;
        }
        Assert.Equal(new[] { "A Reason: Opponent used a word in history", "B Reason: You used a word in history" }, Reasons());
    }

    [Fact]
    public void AClockAtZeroEndsTheMatchWithTheLobbysTime()
    {
        // The slider moved to 5 minutes and back to 3.
        Match("A time 2", "A time 0");
        // 179 seconds leaves A about one second of 180, so the extra 1.1 runs it out; setting time
        // 2 and then 0 ends at three minutes.
        Do("wait 179");
        Assert.Empty(Reasons());
        Do("wait 1.1");
        Assert.Equal(new[] { "A Reason: You ran out of time", "B Reason: Opponent ran out of time" }, Reasons());
        var screen = Show();
        Do("wait 2");
        // Two seconds after the end, every clock line is unchanged.
        Assert.Equal(screen.Where(l => l.Contains("Clock")), Show().Where(l => l.Contains("Clock")));
    }

    [Fact]
    public void TheOthersClockHasTheMastersTime()
    {
        Match("A time 1");
        // A answers at once, so B's four-minute clock runs out at about 240 seconds.
        Do("A type cat", "A enter", "wait 239");
        Assert.Empty(Reasons());
        Do("wait 1.1");
        Assert.Equal(new[] { "A Reason: Opponent ran out of time", "B Reason: You ran out of time" }, Reasons());
    }
}
