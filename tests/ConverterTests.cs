/*
 * Each test writes a small chart, converts it with BMSData.LoadDataFromOldBMS, and checks the
 * returned Bmson or the .bmson file written beside the chart. The expected positions treat a full
 * measure as 960 pulses, so measure 1 starts at y 960.
 */
using System;
using System.IO;
using System.Linq;
using bmstobmson;
using Xunit;

public class ConverterTests {
	// Writes the lines as a CRLF chart named song.bms in a new temporary folder.
	static string Write(params string[] lines) {
		// A random folder keeps each test's chart and its output file apart, since the output is
		// written beside the chart.
		string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		Directory.CreateDirectory(dir);
		string path = Path.Combine(dir, "song.bms");
		File.WriteAllText(path, string.Join("\r\n", lines) + "\r\n");
		return path;
	}

	static Bmson Load(params string[] lines) {
		string log = "";
		return new BMSData().LoadDataFromOldBMS(Write(lines), ref log);
	}

	static string Notes(SoundChannel s) {
		// Sorting by lane and then by position makes the string independent of conversion order,
		// and a trailing c marks a note whose c flag is set.
		return string.Join(" ", s.notes.OrderBy(n => n.x).ThenBy(n => n.y).Select(n => n.x + ":" + n.y + (n.c ? "c" : "")));
	}

	[Fact]
	public void MainWritesBmsonBesideChartAndPrintsLog() {
		string path = Write("#TITLE T", "#WAV01 a.wav", "#BMP01 b.bmp", "#00111:01");
		StringWriter output = new StringWriter();
		TextWriter console = Console.Out;
		// Console output is captured for the log check and restored in finally, even if Main
		// throws.
		Console.SetOut(output);
		try { Program.Main(new[] { path }); }
		finally { Console.SetOut(console); }
		string bmson = Path.ChangeExtension(path, "bmson");
		Assert.True(File.Exists(bmson));
		Assert.Equal("bmson name:" + bmson + "\nwav defines:1\nwav notes:1\nbga defines:1\n", output.ToString());
	}

	[Fact]
	public void HeaderCommandsFillInfo() {
		BmsonInfo info = Load("#TITLE Song A", "#ARTIST Someone", "#GENRE Rock", "#BPM 150.5",
			"#PLAYLEVEL 7", "#RANK 3", "#TOTAL 300").info;
		Assert.Equal("Song A", info.title);
		Assert.Equal("Someone", info.artist);
		Assert.Equal("Rock", info.genre);
		Assert.Equal(150.5, info.init_bpm);
		Assert.Equal(7, info.level);
		Assert.Equal(125, info.judge_rank);
		Assert.Equal(300, info.total);
		// LF line ends and no line break after the last command
		string path = Write();
		File.WriteAllText(path, "#TITLE Song\n#BPM 150");
		string log = "";
		info = new BMSData().LoadDataFromOldBMS(path, ref log).info;
		Assert.Equal("Song", info.title);
		Assert.Equal(150, info.init_bpm);
	}

	[Fact]
	public void SoundNotesTakeTheirSlotAndLane() {
		Bmson json = Load("#WAV01 a.wav", "#WAV02 b.wav",
			"#00111:00010200", "#00101:01", "#00116:01", "#00118:01", "#00121:01", "#00131:01", "#00111:03",
			"#IF 1", "#ENDIF", "#WAV02 c.wav");
		// The #WAV02 after the #IF block replaces b.wav.
		Assert.Equal(new[] { "a.wav", "c.wav" }, json.sound_channels.Select(s => s.name));
		// Channels 01, 11, 31, 16, 18 and 21 land in lanes 0, 1, 1 (with c), 6, 8 and 11. The
		// value 00010200 splits into four slots, so 02 lands at 960 + 2/4 × 960 = 1440. The 03
		// note has no #WAV03 and is dropped.
		Assert.Equal("0:960 1:960c 1:1200 6:960 8:960 11:960", Notes(json.sound_channels[0]));
		Assert.Equal("1:1440", Notes(json.sound_channels[1]));
	}

	[Fact]
	public void MeterTempoAndStopEvents() {
		Bmson json = Load("#BPM 120", "#BPM01 180.5", "#STOP01 96",
			"#00002:0.75", "#00103:c8", "#00108:0001", "#00109:01");
		// The 0.75 meter shortens measure 0 to 720, so measure 1 spans 720 to 1680.
		Assert.Equal(new[] { 0, 720, 1680 }, json.lines.Select(l => l.y));
		// Channel 03 reads c8 as hex 200 at 720. Channel 08 looks up #BPM01 in the second of two
		// slots, at 720 + 480 = 1200.
		Assert.Equal(new[] { "720:200", "1200:180.5" }, json.bpm_events.Select(b => b.y + ":" + b.bpm));
		StopEvent stop = Assert.Single(json.stop_events);
		Assert.Equal(720, stop.y);
		Assert.Equal(96, stop.duration);
	}

	[Fact]
	public void LongNotesKeepOnlyTheirStart() {
		Bmson json = Load("#WAV01 a.wav", "#WAV02 b.wav", "#WAVZZ z.wav", "#LNOBJ zz",
			"#00111:0100zz00", "#00251:0202");
		// zz ends the note begun by 01 and emits nothing. On channel 51, the pair 02 02 keeps only
		// its start at measure 2, y 1920.
		Assert.Equal("1:960", Notes(json.sound_channels[0]));
		Assert.Equal("1:1920", Notes(json.sound_channels[1]));
		Assert.Empty(json.sound_channels[2].notes);
	}

	[Fact]
	public void BgaHeadersAndEvents() {
		BGA bga = Load("#BMP01 bg.bmp", "#BMP02 poor.bmp", "#00104:01", "#00106:0002", "#00107:01").bga;
		Assert.Equal(new[] { "1:bg.bmp", "2:poor.bmp" }, bga.bga_header.Select(h => h.id + ":" + h.name));
		Assert.Equal("960:1", Assert.Single(bga.bga_events).y + ":" + bga.bga_events[0].id);
		Assert.Equal("1440:2", Assert.Single(bga.poor_events).y + ":" + bga.poor_events[0].id);
		Assert.Equal("960:1", Assert.Single(bga.layer_events).y + ":" + bga.layer_events[0].id);
	}

	[Fact]
	public void OutputHasBomCrlfAndTabs() {
		string path = Write("#TITLE T");
		string log = "";
		new BMSData().LoadDataFromOldBMS(path, ref log);
		byte[] bytes = File.ReadAllBytes(Path.ChangeExtension(path, "bmson"));
		Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes.Take(3));
		string text = File.ReadAllText(Path.ChangeExtension(path, "bmson"));
		Assert.Contains("{\r\n\t\"version\"", text);
		Assert.DoesNotContain("    ", text);
		// Equal counts mean every line feed is preceded by a carriage return.
		Assert.Equal(text.Split('\n').Length, text.Split("\r\n").Length);
	}
}
