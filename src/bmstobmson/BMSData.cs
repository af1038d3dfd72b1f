/*
 * Converts a text BMS chart into a bmson object and writes it as a .bmson file beside the input.
 * LoadDataFromOldBMS reads each '#' command once: it fills info and the wav and bmp header lists,
 * and collects channel data as NotePre entries. It then builds bar lines from per-bar meters,
 * gives each entry a pulse position, and merges long-note pairs. Finally it sorts the entries into
 * the public lists, which ExportJson groups into sound channels and serializes with LitJson. Those
 * lists are never cleared, so one BMSData serves a single file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace bmstobmson {
	public class WavNote {
		public int ID;//WAVxx#The index of the wav
		public int locate;//Time
		public int channel;
		public int length;
	}
	public class OldFileHeader {
		public int ID;
		public string name;
	}
	public class BMSData {
		public int bms_length = 0;

		public class NotePre {
			/// <summary>
			/// x holds the channel number after lane remapping, n the decoded two-character value,
			/// and y the pulse position, which stays 0 until bar lines exist.
			/// </summary>
			public int x, y, n;
			// multiplier system
			// ms-> bar count , mm-> total rows, mc -> current row
			public int ms, mm, mc;
			public NotePre(int ix, int iy, int inn, int ims, int imm, int imc) {
            x = ix;
            y = iy;
            n = inn;
            ms = ims;
            mm = imm;
            mc = imc;
        }
		}
		/// <summary>
		/// Reads two characters as a two-digit number in the given radix; A-Z count as 10-35 and
		/// anything else as its distance from '0', so input must be upper-case. Example: "1Z" in
		/// base 36 is 1*36+35 = 71, and "78" in base 16 is 120.
		/// </summary>
		private int ToXX(char a, char b, int radix) {
			int ret = 0;
			ret += a >= 'A' && a <= 'Z' ? a - 'A' + 10 : a - '0';

			ret *= radix;

			ret += b >= 'A' && b <= 'Z' ? b - 'A' + 10 : b - '0';

			return ret;
		}
		private int To36(string st) {
			return ToXX(st[0], st[1], 36);
		}
		private int To16(string st) {
			return ToXX(st[0], st[1], 16);
		}
		private int To10(string st) {
			return ToXX(st[0], st[1], 10);
		}
		/// <summary>
		/// Parses the file in one pass over its '#' commands, then places notes in time and
		/// exports; log receives a summary, and the returned Bmson is the one written beside the
		/// input.
		/// </summary>
		public Bmson LoadDataFromOldBMS(string file, ref string log){
			List<NotePre> ntIn=new List<NotePre>();
			//header
			bool[] lnEnd = new bool[4096];
			int[] st = new int[4096];
			float[] bpms = new float[4096];
			int[] ms = new int[1000];
			int mtp = 0;
			for (int i = 0; i < ms.Length; i++) ms[i] = 960;
			string strIn = File.ReadAllText(file);
			// Paths are split on '\\' only, and baseName keeps its dot, so "C:\\s\\a.bme" gives
			// directory "C:\\s\\" and output "C:\\s\\a.bmson".
			string directory = file.Substring(0, file.LastIndexOf('\\') + 1);
			string filename = file.Substring(file.LastIndexOf('\\') + 1);
			string baseName = filename.Substring(0, filename.LastIndexOf('.') + 1);
			int strp = 0, lcnt=0, isn, ien, es;
			// Each pass handles one '#' command. The key ends at the first space on its line, or at
			// ':' when there is no space, or at the line's end. The body stops at the line's end,
			// before the '\r' of CRLF lines.
			for (; ; lcnt++) {
				isn = strIn.IndexOf("#", strp);
				if (isn == -1) break;
				// strp moves to this line's newline, so the next search starts after this
				// command's body.
				es = strIn.IndexOf("\n", isn + 1); if (es == -1) es = strIn.Length; strp = es;
				int ee = strIn[es - 1] == '\r' ? es - 1 : es;
				ien = strIn.IndexOf(" ", isn + 1, ee - isn - 1);
				if (ien == -1) ien = strIn.IndexOf(":", isn + 1, ee - isn - 1);
				if (ien == -1) ien = ee;
				// Example: "#WAV01 kick.wav" gives eff "WAV01", ehd "WAV", extd "01" and ebd
				// "kick.wav"; "#00111:0101" gives eff "00111", ehd "001", extd "11" and ebd
				// "0101".
				string eff = strIn.Substring(isn + 1, ien - isn - 1).ToUpper();
				string ehd = strIn.Substring(isn + 1, 3).ToUpper();
                string extd = eff.Length > 3 ? eff.Substring(3) : "";
				string ebd = ien < ee ? strIn.Substring(ien + 1, ee - ien - 1) : "";
				switch (eff) {
					case "ARTIST":info.artist = ebd; continue;
					case "GENRE": info.genre = ebd; continue;
					case "TITLE":info.title = ebd; continue;
					// #RANK 0-3 (VERY HARD to EASY) becomes a percentage of NORMAL: 50, 75, 100 or 125.
					case "RANK":info.judge_rank = 50 + 25 * int.Parse(ebd);continue;
					case "BPM": info.init_bpm = double.Parse(ebd); continue;
					case "TOTAL":info.total = double.Parse(ebd);continue;
					case "PLAYLEVEL":info.level = int.Parse(ebd);continue;
					// Marks the id whose appearance on a channel from 11 to 49 closes a long note
					// begun earlier on that channel.
					case "LNOBJ": {
                        lnEnd[To36(ebd.ToUpper())] = true;
                        continue;
                    }
					default:
					switch (ehd) {
						case "WAV":
							/*store wav header*/
							OldFileHeader ohd = new OldFileHeader();
							ohd.ID = To36(extd); ohd.name = ebd;
							// A redefined id replaces the earlier entry, which keeps the
							// dictionary keys in ExportJson unique.
							this.wavHeader.RemoveAll(h => h.ID == ohd.ID);
							this.wavHeader.Add(ohd);
							continue;
						/*BPM header*/
						case "BPM":
							bpms[To36(extd)] = float.Parse(ebd);
							continue;
						case "STO": {
                            // "#STOP01 96" has eff "STOP01", so the id starts at index 4 rather
                            // than in extd.
                            st[To36(eff.Substring(4))] = int.Parse(ebd);
                            continue;
                        }
						case "BMP":
							BGAHeader bhd = new BGAHeader();
							bhd.id = To36(extd); bhd.name = ebd;
							this.bgaHeader.Add(bhd);
							continue;
					}
					if (ehd[0] <= '9' && ehd[0] >= '0') {
						// A numeric key is three bar digits followed by two channel digits:
						// "00111" is bar 1, channel 11.
						int barNum = (ehd[0] - '0')*100 + (ehd[1] - '0')*10 + (ehd[2]-'0');
						int type = To10(extd);
						
						/* if type is 1x or 2x, switch the note around to match exactly with its player */

						if (type >= 10 && type < 70) { //<-refers to visible notes
                        // Swaps channel units 6 with 8 and 7 with 9 in each group from 1x to 6x,
                        // so 16 becomes 18 and 18 becomes 16; ExportJson later maps 18 to lane 8.
                        int mod = 10*(type / 10);
                        if (type % 10 == 6)
                            type = mod + 8;
						else if (type % 10 == 7)
                        type = mod + 9;
                        else if (type % 10 == 8)
                        type = mod + 6;
                        else if (type %10 == 9)
                        type = mod + 7;
                        }
                        
						/* Changing the meter */
						if (type == 2) {
							// The meter scales a 960-pulse bar, so "0.75" in bar 1 stores 720
							// there.
							ms[barNum] = (int)(960 * float.Parse(ebd));
							continue;
						}
						// The body is split into two-character slots, with slot i sitting at i/trk
						// of the bar; a trailing odd character is ignored.
						int trk = ebd.Length / 2;
						for (int i = 0; i < trk; i++) {//for each note
							string ncd = ebd.Substring(i * 2, 2).ToUpper();
							// note conversion
							int ntp = (type == 3) ? To16(ncd) : To36(ncd);
							
							
							// disallow note id 00 and bpm id 00
							if (ntp==0)continue;
							
							// The extra one keeps a closing bar line after each bar that holds a
							// note, which the timing step reads as lines[b + 1]; only the file's
							// first command adds none.
							mtp = Math.Max(mtp, barNum + (lcnt==0?0:1));
							
							
							
							ntIn.Add(new NotePre(type, 0, ntp, barNum, trk, i));
						
						}
					}
					continue;
					
					}
		}
			/*--- Load Bar lines ---*/
            int ndp = 0;
			// Bar lines sit at running sums of bar lengths, so meters of 960 and then 720 put
			// lines at 0, 960 and 1680.
			for (int i = 0; i < mtp+1; i++) {
				
				
				BarLine br = new BarLine();
				br.y = ndp;
				this.lines.Add(br);
				ndp += ms[i];
			}
			// bms_length reaches one default bar past the last bar line.
			this.bms_length = this.lines[this.lines.Count - 1].y + 960;
			
			
			/* --- Timing Processing --- */
			for (int i = 0; i < ntIn.Count; i++) {
				// Example: bar 1 runs from 960 to 1680 and has four slots, so slot 2 lands at 960
				// + 720*2/4 = 1320; the division truncates.
				int b = ntIn[i].ms;
				//calculating multiplier
                int y2 = (lines[b + 1].y - lines[b].y) * ntIn[i].mc / ntIn[i].mm;
				// apply to note
				ntIn[i].y = lines[b].y + y2;
				
				
			}
			/* write note */
			ntIn.Sort((a, b) => a.y - b.y);
			
			
			/* Long Notes Handling 
			 we'll just convert the start and end pair into a single note.*/
			for (int i = 0; i < ntIn.Count; i++) {
				int xv = ntIn[i].x;
				// An LNOBJ id on channels 11-49 ends a long note. The walk back finds the nearest
				// earlier entry on the same channel, and a copy of that start is appended. Both
				// originals become 0, so only the copy survives, and it carries no length.
				if (xv > 10 && xv < 50 && lnEnd[ntIn[i].n]) {
					int j = i; 
					int x2;
					do {
						j--;
						x2=ntIn[j].x;
					} while (xv != x2);
					ntIn.Add(new NotePre(ntIn[j].x, ntIn[j].y, ntIn[j].n, 0, 0, 0));
					ntIn[j].x = 0;
					ntIn[i].x = 0;
				}
				

                // Channels 51-69 pair each entry with the next one on the same channel, and the
                // pair becomes one note on channel x-40 at the start's position (51 becomes 11).
                // Zeroing the end here stops the loop from taking it as a new start.
                if (xv > 50 && xv < 70) {
					int j = i; int x2;
					do {
						j++;
						x2 = ntIn[j].x;
					} while (xv != x2);
					ntIn.Add(new NotePre(ntIn[i].x-40, ntIn[i].y, ntIn[i].n, 0, 0, 0));
					ntIn[j].x = 0;
					ntIn[i].x = 0;
				}
			}
			
			// Sweep the waste(x==0) out
			ntIn.RemoveAll((note) => note.x == 0);
			// Entries appended during pairing sit at the list's end, so the list is ordered by
			// position again.
			ntIn.Sort((a, b) => a.y - b.y);
			for (int i = 0; i < ntIn.Count; i++) {
				NotePre x = ntIn[i];
				// Channel 1 and channels 10-49 are sounds; channels 4, 6 and 7 feed the bga, poor
				// and layer event lists.
				if (x.x == 1 || (x.x/10 >= 1 && x.x/10 <= 4)) {
					WavNote wv = new WavNote();
					wv.channel = x.x; wv.ID = x.n; wv.locate = x.y; wv.length = 0;
					this.notes.AddLast(wv);
				}
				else if (x.x==4 || x.x==6 || x.x==7) {
					BGAEvent bg = new BGAEvent();
					bg.y = x.y; bg.id = x.n;
					if (x.x == 4) {
						this.bbnotes.AddLast(bg);
					}
					else if(x.x==6)
					this.bpnotes.AddLast(bg);
                    else if (x.x == 7) {
                        this.blnotes.AddLast(bg);
                    }
				}
				else {
					switch (x.x) {
						// Channel 3 uses its hex value as the BPM, 8 looks up #BPMxx and 9 looks
						// up #STOPxx; any other channel is dropped.
						case 3:
						BpmEvent bp = new BpmEvent();
						bp.y = x.y;
						bp.bpm = x.n;
						this.bpmnotes.AddLast(bp);
						break;
						case 8:
						BpmEvent bp2 = new BpmEvent();
						bp2.y = x.y;
						bp2.bpm = bpms[x.n];
                        this.bpmnotes.AddLast(bp2);
						break;
						case 9:
						StopEvent st2 = new StopEvent();
						st2.y = x.y; st2.duration = st[x.n];
						this.stopnotes.AddLast(st2);
						break;
						default:break;
					}
				}
			}
			log = "bmson name:" + directory + baseName + "bmson\nwav defines:" + this.wavHeader.Count + "\nwav notes:" + this.notes.Count + "\nbga defines:" + this.bgaHeader.Count + "\n";
			return this.ExportJson(directory + baseName + "bmson");
		}
		public BmsonInfo info= new BmsonInfo();
        public List<BarLine> lines = new List<BarLine>();
        public List<OldFileHeader> wavHeader = new List<OldFileHeader>();
        public List<BGAHeader> bgaHeader = new List<BGAHeader>();
		public List<string> bgaNames = new List<string>();
        /// <summary>
        /// LoadDataFromOldBMS fills these lists in position order, and ExportJson copies them into
        /// the Bmson.
        /// </summary>
        public LinkedList<BGAEvent> bbnotes = new LinkedList<BGAEvent>();
        public LinkedList<BGAEvent> blnotes = new LinkedList<BGAEvent>();
        public LinkedList<BGAEvent> bpnotes = new LinkedList<BGAEvent>();
        public LinkedList<WavNote> notes = new LinkedList<WavNote>();
        public LinkedList<BpmEvent> bpmnotes = new LinkedList<BpmEvent>();
        public LinkedList<StopEvent> stopnotes = new LinkedList<StopEvent>();
		public Bmson ExportJson(string file) {
			Bmson json = new Bmson();
			json.version = "1.0.0";
			json.info = this.info;
			json.lines = this.lines.ToArray();
			json.bpm_events = this.bpmnotes.ToArray();
			json.stop_events = this.stopnotes.ToArray();

			// Sound notes are grouped by wav id in header order; notes whose id has no #WAV line
			// are dropped, and a repeated header id would make Add throw.
			Dictionary<int, List<Note>> dic= new Dictionary<int, List<Note>>();
			for (int i = 0; i < this.wavHeader.Count; i++) {
				dic.Add(this.wavHeader[i].ID, new List<Note>());
			}
			foreach (WavNote k in this.notes) {
				if (dic.ContainsKey(k.ID)) {
					Note kk = new Note();
					// Channel 1 maps to lane 0 and other channels to (channel-10)%20: 11 gives 1
					// and 28 gives 18, while 31 gives 1 again with c set, as for every channel
					// above 30.
					kk.c = k.channel > 30;
					if (k.channel == 1) { kk.x = 0; }
					else {
						kk.x = (k.channel - 10) % 20;
					}
					kk.y = k.locate;
					kk.l = k.length;
					dic[k.ID].Add(kk);
				}
			}
			json.sound_channels = new SoundChannel[this.wavHeader.Count];
			for (int i = 0; i < this.wavHeader.Count; i++) {
				SoundChannel s = new SoundChannel();
				s.name = this.wavHeader[i].name;
				s.notes = dic[this.wavHeader[i].ID].ToArray();
				json.sound_channels[i] = s;
			}
			json.bga = new BGA();
			json.bga.bga_header = this.bgaHeader.ToArray();
			json.bga.bga_events = this.bbnotes.ToArray();
            json.bga.layer_events = this.blnotes.ToArray();
            json.bga.poor_events = this.bpnotes.ToArray();
            LitJson.JsonWriter jw = new LitJson.JsonWriter();
            jw.PrettyPrint = true;
            jw.IndentValue = 4;
            LitJson.JsonMapper.ToJson(json, jw);
			// Output uses CRLF line endings, a tab in place of each run of four spaces, and UTF-8
			// with a byte-order mark.
			File.WriteAllText(file, jw.ToString().Replace("\n","\r\n").Replace("    ", "\t"),new UTF8Encoding(true));
			return json;
		}
	}

}
