/*
 * End-to-end tests that run the example game with the plug-in as a child process. Each test writes
 * a newline-separated command script, and Start.Run feeds it to a host launched in a new or given
 * folder. The assertions then search the captured output for log, status, hint and state lines.
 * Passing one folder to several runs lets the worlds JSON under BepInEx/config and the game's save
 * files carry over between launches. The multiplayer test starts its host and clients itself.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

public class JobTests
{
    /// <summary>
    /// Each case should count as unreadable save data: text that is not JSON, version 2, an empty
    /// file, and version 1 with a null world list.
    /// </summary>
    [Theory]
    [InlineData("not json")]
    [InlineData("{\"version\":2,\"nextSerial\":1,\"worlds\":[]}")]
    [InlineData("")]
    [InlineData("{\"version\":1,\"worlds\":null}")]
    public void Load_pauses_every_action_when_the_save_cannot_be_read(string content)
    {
        // This run uses its own temporary folder and only checks the load banner.
        Assert.Contains("[Info   :Fishing Chairs Mod] Fishing Chairs Mod 0.1.2 loaded.", Start.Run(""));
        string folder = Start.NewFolder(), file = Path.Combine(folder, "BepInEx", "config", "FishingChairsMod-worlds.json");
        Directory.CreateDirectory(Path.GetDirectoryName(file)); File.WriteAllText(file, content);
        string output = Start.Run(Start.Buy + "state", folder);
        Assert.Contains("[Error  :Fishing Chairs Mod]", output);
        Assert.Contains("status: Fishing Chair save data could not be read; actions are paused.", output);
        Assert.Contains("status: Fishing Chairs Mod is not ready on the host.", output);
        // Money still at the starting 1000 with nothing held shows that the scripted purchase was
        // refused.
        Assert.Contains("money 1000 held nothing", output);
        // The unreadable file must stay exactly as written and must not be replaced by a fresh
        // save.
        Assert.Equal(content, File.ReadAllText(file));
    }

    [Fact]
    public void Register_clones_three_chairs_with_their_imported_models()
    {
        string output = Start.Run(Start.Buy + "state");
        Assert.Contains("Registered three Fishing Chairs items and network prefabs.", output);
        Assert.Contains("Fishing Chair catalog ready.", output);
        Assert.DoesNotContain("Could not load imported chair model", output);
        // The slot's mesh name shows the imported stool model, not the primitive fallback.
        Assert.Contains("slot 0: Fishing Stool mesh Imported stool.glb", output);
    }

    [Fact]
    public void Shop_opens_at_the_money_vendor_and_closes_on_escape_x_or_looking_away()
    {
        // Five state lines follow five stages. F4 aimed at -3,1.6,3, away from the vendor, leaves
        // the cursor Locked, and F4 at the vendor at 3,1.6,3 frees it. Escape, the X button and
        // turning to 0,1.6,-3 each close the shop again.
        string output = Start.Run("look -3 1.6 3\ntap f4\nstate\nlook 3 1.6 3\nscreen\ntap f4\nscreen\nstate\ntap escape\nstate\ntap f4\nclick X\nstate\ntap f4\nlook 0 1.6 -3\nstate");
        Assert.Equal(["box: [F4] Fishing Chairs", "box: [F4] Fishing Chairs"], Start.Lines(output, "box: [F4]"));
        Assert.Equal(["button: Fishing Stool - $250", "button: Lawn Chair - $500", "button: Perch Chair - $750", "button: X"], Start.Lines(output, "button: "));
        // The 7 skips "cursor ", keeping only its value.
        Assert.Equal(["Locked", "None visible", "Locked", "Locked", "Locked"], Start.Lines(output, "position ").Select(l => l[(l.IndexOf("cursor ") + 7)..]));
    }

    [Fact]
    public void Buy_charges_and_fills_a_free_slot_unless_money_or_slots_are_short()
    {
        // From 1000, the stool leaves 750, and the $500 Lawn Chair is refused at 400. Of four
        // stool clicks at 5000, three succeed (5000 − 3 × 250 = 4250), and the fourth finds no
        // free slot.
        string output = Start.Run(Start.Buy + "state\nmoney 400\ntap f4\nclick Lawn\nstate\nmoney 5000\ntap f4\nclick Fish\ntap f4\nclick Fish\ntap f4\nclick Fish\ntap f4\nclick Fish\nstate");
        Assert.Contains("status: Fishing Stool purchased.", output);
        Assert.Contains("money 750 held Fishing Stool", output);
        Assert.Contains("\"serial\":1,\"kind\":0,\"owner\":1001", output);
        Assert.Contains("status: You need $500 to buy a chair.", output);
        Assert.Contains("money 400 held Fishing Stool", output);
        Assert.Contains("status: Free an inventory slot before buying a chair.", output);
        Assert.Contains("money 4250 held Fishing Stool", output);
    }

    [Fact]
    public void Deploy_stands_the_chair_on_level_ground_facing_the_player_but_not_on_rock_or_water()
    {
        // The aims at 6,1.5,0 and 0,0.2,-6 are both refused, so the stool stays held and money
        // stays at 750. Only level ground at 1,0,3 deploys it, 0.015 above the aimed point.
        string output = Start.Run(Start.Buy + "look 6 1.5 0\nhold e 1\nlook 0 0.2 -6\nhold e 1\nstate\nlook 1 0 3\nhold e 1\nstate");
        Assert.Contains("status: Look at an upward-facing surface within 8 metres.", output);
        Assert.Contains("money 750 held Fishing Stool", output);
        Assert.Contains("status: Fishing Chair deployed.", output);
        Assert.Contains("item Fishing Stool at (1.00, 0.015, 3.00) yaw 18", output);
        Assert.Contains("\"deployed\":true", output);
    }

    [Fact]
    public void Pick_up_puts_a_deployed_chair_back_in_the_inventory()
    {
        // Deploy leaves the stool at 0,0.015,3, so aiming at 0,0.3,3 targets the chair, and a
        // one-second hold picks it up where a tap would sit.
        string output = Start.Run(Start.Deploy + "look 0 0.3 3\nhold e 1\nstate");
        Assert.Contains("status: Fishing Chair picked up.", output);
        Assert.Contains("slot 0: Fishing Stool", output);
        Assert.Contains("\"deployed\":false", output);
    }

    [Fact]
    public void Sit_and_stand_move_the_player_to_the_seat_and_behind_the_chair()
    {
        string output = Start.Run(Start.Deploy + "look 0 0.3 3\ntap e\nscreen\nstate\ntap space\nstate");
        Assert.Contains("status: Seated. Tap E or Space to stand.", output);
        Assert.Contains("box: Tap E or Space to stand", output);
        // Seat height 0.515 is the 0.015 ground offset plus the stool's 0.5 seat (see RuleTests).
        // Standing puts the player 1.45 behind, at z 1.55.
        Assert.Contains("position (0.00, 0.515, 3.00) yaw 0 camera 2.02 crouch True", output);
        Assert.Contains("status: Standing.", output);
        Assert.Contains("position (0.00, 0.08, 1.55) yaw 0 camera 1.60 crouch False", output);
    }

    [Fact]
    public void Stand_is_refused_without_ground_behind_the_chair()
    {
        // The chair is deployed at z 19.5 after moving to z 23, where the test expects no ground
        // behind it, so the player stays crouched.
        string output = Start.Run(Start.Buy + "move 0 0 23\nlook 0 0 19.5\nhold e 1\nlook 0 0.3 19.5\ntap e\ntap space\nstate");
        Assert.Contains("status: No safe place directly behind this chair to stand.", output);
        Assert.Contains("crouch True", output);
    }

    [Fact]
    public void Hints_name_the_action_the_owner_and_the_hold_progress()
    {
        // E is released after 0.4 s, mid-hold, and the following full hold deploys the stool, so
        // the last screen aims at the placed chair.
        string output = Start.Run(Start.Buy + "look 0 0 3\nscreen\npress e\nwait 0.4\nscreen\nrelease e\nhold e 1\nlook 0 0.3 3\nscreen");
        Assert.Contains("box: Hold E to deploy Fishing Stool", output);
        Assert.Matches(@"box: Hold E to deploy Fishing Stool   \d+ ?%", output);
        Assert.Contains("box: Tap E to sit  |  Hold E to pick up  |  Fishing Stool - Owner: Host", output);
    }

    [Fact]
    public void Persist_keeps_the_world_chairs_and_a_reload_clears_seats_adopts_and_marks_missing()
    {
        string folder = Start.NewFolder(), file = Path.Combine(folder, "BepInEx", "config", "FishingChairsMod-worlds.json");
        // This run quits while seated, so the file records the host as occupant. The file is
        // indented JSON, unlike the compact state output.
        Start.Run(Start.Deploy + "look 0 0.3 3\ntap e", folder);
        Assert.Contains("\"name\": \"Island\"", File.ReadAllText(file));
        Assert.Contains("\"occupant\": 1001", File.ReadAllText(file));
        // Reloading the same folder puts the chair back in place with its occupant cleared.
        string reloaded = Start.Run("wait 0.3\nstate", folder);
        Assert.Contains("item Fishing Stool at (0.00, 0.015, 3.00)", reloaded);
        Assert.Contains("\"serial\":1,\"kind\":0,\"owner\":1001,\"occupant\":0,\"ownerName\":\"Host\",\"deployed\":true,\"available\":true", reloaded);
        // Without the worlds file, serial 1 is expected back unowned and undeployed. Deleting the
        // Island save then makes it unavailable.
        File.Delete(file);
        Assert.Contains("\"serial\":1,\"kind\":0,\"owner\":0,\"occupant\":0,\"ownerName\":null,\"deployed\":false,\"available\":true", Start.Run("wait 0.3\nstate", folder));
        File.Delete(Path.Combine(folder, "Saves", "Island.txt"));
        Assert.Contains("\"available\":false", Start.Run("wait 0.3\nstate", folder));
    }

    [Fact]
    public void Sell_drops_the_chair_record_and_pays_its_worth()
    {
        string folder = Start.NewFolder();
        // Selling returns half the price: 1000 − 250 + 125 = 875.
        string output = Start.Run(Start.Buy + "sell\nstate", folder);
        Assert.Contains("status: Fishing Chair sold.", output);
        Assert.Contains("money 875 held nothing", output);
        Assert.Contains("chairs: []", output);
        Assert.DoesNotContain("serial", File.ReadAllText(Path.Combine(folder, "BepInEx", "config", "FishingChairsMod-worlds.json")));
    }

    [Fact]
    public void Inventory_icon_shows_a_chair_with_its_own_material_and_the_game_one_after_deploy()
    {
        // Before deploy the icon uses the imported mesh and material. After deploy and 0.2 s the
        // slot is empty, with the Hotbar Icon material.
        string output = Start.Run(Start.Buy + "state\nlook 0 0 3\nhold e 1\nwait 0.2\nstate");
        Assert.Equal(["slot 0: Fishing Stool mesh Imported stool.glb material Imported Fishing Chair Material", "slot 0: empty mesh none material Hotbar Icon"], Start.Lines(output, "slot 0: "));
    }

    [Fact]
    public void E_is_kept_from_the_game_while_seated_and_reaches_it_otherwise()
    {
        const string line = "[Game] The fish buyer asks what you have to sell.";
        // While seated, E at the vendor only stands the player up. The separate unseated run
        // reaches the vendor's line.
        string seated = Start.Run(Start.Deploy + "look 0 0.3 3\ntap e\nlook 3 1.6 3\ntap e\nstate");
        Assert.Contains("status: Standing.", seated);
        Assert.DoesNotContain(line, seated);
        Assert.Contains(line, Start.Run("look 3 1.6 3\ntap e"));
    }

    [Fact]
    public void Multiplayer_client_purchase_is_answered_by_the_host_and_listed()
    {
        int port = Start.FreePort();
        using Process host = Start.Launch(Start.NewFolder(), "host --port " + port);
        // Waiting for the Hosting line makes sure the server listens before any client connects.
        while (!host.StandardOutput.ReadLine().StartsWith("Hosting")) { }
        using Process client = Start.Launch(Start.NewFolder(), "client --port " + port);
        client.StandardInput.Write("wait 1\nlook 3 1.6 3\ntap f4\nclick Lawn Chair\nwait 1\nstate\nquit\n");
        string output = client.StandardOutput.ReadToEnd();
        client.WaitForExit();
        using Process rejoined = Start.Launch(Start.NewFolder(), "client --port " + port);
        rejoined.StandardInput.Write("wait 1\nlook 3 1.6 3\ntap f4\nclick Fishing Stool\nwait 1\nquit\n");
        string rejoinedOutput = rejoined.StandardOutput.ReadToEnd();
        host.StandardInput.Write("state\nquit\n");
        string hostOutput = host.StandardOutput.ReadToEnd();
        rejoined.WaitForExit(); host.WaitForExit();
        Assert.Contains("status: Waiting for the host...", output);
        Assert.Contains("status: Lawn Chair purchased.", output);
        Assert.Contains("\"kind\":1,\"owner\":1002,\"occupant\":0,\"ownerName\":\"Guest\"", output);
        Assert.Contains("status: Fishing Stool purchased.", rejoinedOutput);
        // The host's 250 matches 1000 − 500 − 250, the cost of both clients' chairs.
        Assert.Contains("money 250", hostOutput);
    }
}
