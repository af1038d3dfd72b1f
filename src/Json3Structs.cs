/// <summary>
/// Plain field-only classes that mirror a bmson chart, so BMSData.ExportJson can fill a Bmson tree
/// and hand it to LitJson, which writes each public field name as a JSON key. Bmson is the root;
/// BmsonInfo supplies defaults for subtitle, mode_hint, judge_rank, total and resolution that stay
/// in place when the BMS file sets none.
/// </summary>
public class Bmson
{
    public string version;
    public BmsonInfo info;
    public BarLine[] lines;
    public BpmEvent[] bpm_events;
    public StopEvent[] stop_events;
    public SoundChannel[] sound_channels;
    public BGA bga;
}
public class BmsonInfo
{
    public string title;
    public string subtitle = "";
    public string artist;
    public string[] subartists;
    public string genre;
    public string mode_hint = "beat-7k";
    public string chart_name;
    public int level;
    public double init_bpm;
    public double judge_rank = 100;
    public double total = 100;
    /// <summary>
    /// With 240 pulses per beat, a default four-beat bar spans the 960 pulses that BMSData uses.
    /// </summary>
    public int resolution = 240;
    public string back_image;
    public string eyecatch_image;
    public string banner_image;
    public string preview_music;
}
public class BarLine
{
    public int y;
}
public class SoundChannel
{
    public string name;
    public Note[] notes;
}
public class Note
{
    public int x, y, l;
    public bool c;
}
public class BpmEvent
{
    public int y;
    public double bpm;
}
public class StopEvent
{
    public int y;
    public int duration;
}

public class BGA
{
    public BGAHeader[] bga_header;
    public BGAEvent[] bga_events;
    public BGAEvent[] layer_events;
    public BGAEvent[] poor_events;
}
public class BGAHeader
{
    public int id;
    public string name;
}
public class BGAEvent
{
    public int y;
    public int id;
}
