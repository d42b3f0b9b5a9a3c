/*
 * Shows a weekly event schedule as a card drawn in a 288×371 design space: seven day tabs, one
 * event at a time with its icon, name, date and UTC+3 times, and a bottom row for stepping through
 * events or opening a full week list. RefreshAsync swaps in JSON fetched from Url. A timer
 * advances the shown event every 8 seconds and refreshes on every eighth tick. _day (0–6, counted
 * from FirstDay) and _index (position in that day's sorted Items) form the cursor that the timer,
 * clicks and painting all share.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelviMex;
public sealed class EventCalendarCard:Control{
 readonly HttpClient _http=new(){Timeout=TimeSpan.FromSeconds(8)};
 readonly System.Windows.Forms.Timer _timer=new(){Interval=8000};
 readonly Dictionary<string,Image> _icons=new();
 EventCalendarPayload? _data;
 int _day,_index,_ticks;
 bool _refreshing;
 /// <summary>
 /// Drawn only when the selected day has no event to show. A successful refresh clears it and a
 /// failed one replaces it with an error text.
 /// </summary>
 string _message="جاري تحميل الأحداث...";
 public Func<bool> Arabic{get;set;}=()=>true;
 public bool Preview{get;set;}
 public string Url{get;set;}="";
 public EventCalendarCard(){
  DoubleBuffered=true;Cursor=Cursors.Hand;
  foreach(var file in Directory.EnumerateFiles(Path.Combine(AssetBundle.Root,"Events"),"*.png"))
    _icons[Path.GetFileNameWithoutExtension(file)]=Image.FromFile(file);
  _timer.Tick+=async(_,_)=>{
   // Moves to the next event of the day, or past the last one to the first event of the next slot,
   // wrapping 6 back to 0.
   if(_index+1<Items.Count)_index++;else{_day=(_day+1)%7;_index=0;}
   Invalidate();
   // With the 8000 ms interval this refreshes about every 64 seconds; if a call is still running,
   // the _refreshing flag drops the new one.
   if(++_ticks>=8){_ticks=0;await RefreshAsync();}
  };_timer.Start();
 }
 public async Task RefreshAsync(){
  // A call made while a download is in flight returns at once, and a blank Url means no request is
  // made.
  if(_refreshing||string.IsNullOrWhiteSpace(Url))return;
  _refreshing=true;
  try{
   var next=JsonSerializer.Deserialize<EventCalendarPayload>(await _http.GetStringAsync(Url))??throw new InvalidDataException();
   // More than 1000 events is rejected like malformed JSON, so the previous data stays in place.
   if(next.Events.Count>1000)throw new InvalidDataException();
   // Clamps _index against the new day's Items: 5 with only 3 events becomes 2, and an empty day
   // gives 0.
   _data=next;_message="";_index=Math.Min(_index,Math.Max(0,Items.Count-1));
  }catch{_message=Arabic()?"تعذر تحديث جدول الأحداث":"Event calendar unavailable";}
  finally{_refreshing=false;if(!IsDisposed)Invalidate();}
 }
 public static DateTimeOffset Riyadh(long epoch)=>DateTimeOffset.FromUnixTimeSeconds(epoch).ToOffset(TimeSpan.FromHours(3));
 /// <summary>
 /// With no data, or a week_start of zero or less, the week starts at today's midnight in UTC+3;
 /// otherwise it starts at week_start shifted to UTC+3.
 /// </summary>
 DateTimeOffset FirstDay{get{if(_data==null||_data.WeekStart<=0){var now=DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(3));return new DateTimeOffset(now.Date,TimeSpan.FromHours(3));}return Riyadh(_data.WeekStart);}}
 List<CalendarEvent> Items=>(_data?.Events??[]).Where(e=>OnDay(e,FirstDay.AddDays(_day))).OrderBy(e=>e.StartsAt).ToList();
 /// <summary>
 /// Overlap test against the 24 hours from day. An event running 22:00 to 01:00 appears on both
 /// days. One ending exactly at midnight does not appear on the later day, and one with no end
 /// counts on every day from its start on.
 /// </summary>
 public static bool OnDay(CalendarEvent item,DateTimeOffset day){return item.StartsAt<day.AddDays(1).ToUnixTimeSeconds()&&(!item.EndsAt.HasValue||item.EndsAt.Value>day.ToUnixTimeSeconds());}
 /// <summary>
 /// Maps a payload type string to Arabic name, English name and icon file name. Types not listed
 /// here show their raw string and no icon.
 /// </summary>
 static readonly Dictionary<string,(string arabic,string english,string icon)> Names=new(){
  ["BONUS_EVENT"]=("حدث المكافآت","Bonus Event","bonus_event"),
  ["DOUBLE_BOSS_LOOT_EVENT"]=("غنائم الزعماء +100%","Double Boss Loot","double_boss_loot_event"),
  ["DOUBLE_METIN_LOOT_EVENT"]=("غنائم الماتين +100%","Double Metin Loot","double_metin_loot_event"),
  ["DOUBLE_MISSION_BOOK_EVENT"]=("كتب المهام المضاعفة","Double Mission Books","double_mission_book_event"),
  ["DUNGEON_COOLDOWN_EVENT"]=("وقت انتظار الأبراج","Dungeon Cooldown","dungeon_cooldown_event"),
  ["DUNGEON_TICKET_LOOT_EVENT"]=("إسقاط تذاكر الأبراج","Dungeon Tickets","dungeon_ticket_loot_event"),
  ["EMPIRE_WAR_EVENT"]=("حرب الإمبراطوريات","Empire War","empire_war_event"),
  ["MOONLIGHT_EVENT"]=("صناديق ضوء القمر","Moonlight Chests","moonlight_event"),
  ["TOURNAMENT_EVENT"]=("بطولة القتال","PvP Tournament","tournament_event"),
  ["WHELL_OF_FORTUNE_EVENT"]=("عجلة الحظ","Wheel of Fortune","whell_of_fortune_event"),
  ["HALLOWEEN_EVENT"]=("حدث الهالوين","Halloween","halloween_event"),
  ["NPC_SEARCH_EVENT"]=("البحث عن الشخصيات","NPC Search","npc_search"),
  ["EXP_EVENT"]=("حدث الخبرة","Experience","exp_event"),
  ["ITEM_DROP_EVENT"]=("إسقاط الأدوات","Item Drop","item_drop_event"),
  ["YANG_DROP_EVENT"]=("إسقاط اليانغ","Yang Drop","money_drop_event"),
  ["BIOLOG_EVENT"]=("صناديق البيولوجي","Biolog Chests","biolog_event"),
  ["OKEY_EVENT"]=("الأوكي","Okey","okey_event"),
  ["FISHING_EVENT"]=("أحجية السمك","Fish Puzzle","fishing_event"),
  ["CATCH_KING_EVENT"]=("صيد الأسياد","Catch King","catch_king_event"),
  ["GREEN_LUCKY_BOX_EVENT"]=("صندوق الحظ الأخضر","Green Lucky Box","green_lucky_box_event")};
 string EventName(CalendarEvent item)=>Names.TryGetValue(item.Type,out var names)?(Arabic()?names.arabic:names.english):item.Type;
 void TextAt(Graphics g,string text,RectangleF rect,float size,Color? color=null,bool bold=false){using var f=new Font("Segoe UI",size,bold?FontStyle.Bold:FontStyle.Regular,GraphicsUnit.Pixel);using var b=new SolidBrush(color??Color.White);using var s=new StringFormat{Alignment=StringAlignment.Center,LineAlignment=StringAlignment.Center};g.DrawString(text,f,b,rect,s);}
 protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);var g=e.Graphics;g.ScaleTransform(Width/288f,Height/371f);g.SmoothingMode=SmoothingMode.HighQuality;var bg=new Rectangle(0,0,288,371);
  using var brush=new LinearGradientBrush(bg,Color.FromArgb(5,29,51),Color.FromArgb(2,15,28),90);g.FillRectangle(brush,bg);using var border=new Pen(Color.FromArgb(38,129,175),1);g.DrawRectangle(border,1,1,286,369);
  TextAt(g,Arabic()?(Preview?"أحداث الأسبوع • معاينة":"الأحداث الأسبوعية"):(Preview?"Weekly Events • Preview":"Weekly Events"),new RectangleF(10,8,268,32),22,Color.FromArgb(226,241,255),true);
  var days=Arabic()?new[]{"أحد","اثن","ثلا","أرب","خمي","جمع","سبت"}:new[]{"Sun","Mon","Tue","Wed","Thu","Fri","Sat"};
  // Tabs sit 40 units apart from x=6. Each label is the real weekday of FirstDay plus i, so the
  // first tab is Sunday only when the week starts on a Sunday.
  for(int i=0;i<7;i++){if(i==_day){using var selected=new SolidBrush(Color.FromArgb(12,104,181));g.FillRectangle(selected,6+i*40,48,36,28);}TextAt(g,days[(int)FirstDay.AddDays(i).DayOfWeek],new RectangleF(6+i*40,48,36,28),13);}
  // The modulo keeps _index within the list if the day now holds fewer events than when _index was
  // set.
  var visible=Items;var item=visible.Count>0?visible[_index%visible.Count]:null;
  if(item!=null){if(Names.TryGetValue(item.Type,out var names)&&_icons.TryGetValue(names.icon,out var icon)){g.InterpolationMode=InterpolationMode.HighQualityBicubic;g.DrawImage(icon,80,95,128,128);}
   TextAt(g,EventName(item),new RectangleF(8,231,272,34),20,null,true);TextAt(g,FirstDay.AddDays(_day).ToString("dd/MM/yyyy"),new RectangleF(8,266,272,25),16,Color.LightSteelBlue);
   TextAt(g,$"{Riyadh(item.StartsAt):HH:mm} — {(item.EndsAt.HasValue?$"{Riyadh(item.EndsAt.Value):HH:mm}":Arabic()?"مستمر":"Ongoing")}",new RectangleF(8,291,272,26),19,Color.FromArgb(56,196,248));
  }else TextAt(g,!string.IsNullOrEmpty(_message)?_message:Arabic()?"لا توجد أحداث لهذا اليوم":"No events on this day",new RectangleF(16,110,256,178),19,Color.LightSteelBlue);
  TextAt(g,"‹",new RectangleF(8,325,38,35),31,Color.FromArgb(57,190,252));TextAt(g,"›",new RectangleF(242,325,38,35),31,Color.FromArgb(57,190,252));
  TextAt(g,Arabic()?"عرض الأسبوع • توقيت السعودية":"View Week • Saudi Time",new RectangleF(44,329,200,31),13,Color.FromArgb(92,200,250));
 }
 protected override void OnMouseClick(MouseEventArgs e){base.OnMouseClick(e);float x=e.X*288f/Width,y=e.Y*371f/Height;
  // Tab hit test: x=130 gives (130−6)/40 = 3.1, which truncates to tab 3. Clicks beyond either end
  // clamp to 0 or 6.
  if(y>=48&&y<80){_day=Math.Clamp((int)((x-6)/40),0,6);_index=0;Invalidate();return;}
  // Stepping back from the first event moves to the previous day (0 wraps to 6) and selects its
  // last event. Items is read after _day changes, so it counts the new day.
  if(y>=325&&x<48){if(_index>0)_index--;else{_day=(_day+6)%7;_index=Math.Max(0,Items.Count-1);}Invalidate();return;}
  if(y>=325&&x>240){if(_index+1<Items.Count)_index++;else{_day=(_day+1)%7;_index=0;}Invalidate();return;}
  if(y>=325)ShowWeek();
 }
 /// <summary>
 /// Builds a modal list with a row for each event of the seven days, in payload order, or a
 /// placeholder row for an empty day. Times carry dates because an event can span days.
 /// </summary>
 void ShowWeek(){using var f=new Form{Text=Arabic()?"جدول أحداث الأسبوع — توقيت السعودية":"Weekly Events — Saudi Time",Size=new Size(730,530),StartPosition=FormStartPosition.CenterParent,BackColor=Color.FromArgb(3,23,40),ForeColor=Color.White};var list=new ListView{Dock=DockStyle.Fill,View=View.Details,FullRowSelect=true,BackColor=f.BackColor,ForeColor=Color.White,Font=new Font("Segoe UI",11)};list.Columns.Add(Arabic()?"اليوم":"Day",150);list.Columns.Add(Arabic()?"الحدث":"Event",260);list.Columns.Add(Arabic()?"الوقت":"Time",230);
  for(int d=0;d<7;d++){var day=FirstDay.AddDays(d);var events=_data?.Events.Where(e=>OnDay(e,day)).ToList()??[];if(events.Count==0)list.Items.Add(new ListViewItem(new[]{day.ToString("ddd dd/MM"),Arabic()?"لا توجد أحداث":"No events","—"}));
   foreach(var e in events)list.Items.Add(new ListViewItem(new[]{day.ToString("ddd dd/MM"),EventName(e),$"{Riyadh(e.StartsAt):dd/MM HH:mm} — {(e.EndsAt.HasValue?$"{Riyadh(e.EndsAt.Value):dd/MM HH:mm}":Arabic()?"مستمر":"Ongoing")}"}));}
  f.Controls.Add(list);f.ShowDialog(FindForm());}
 protected override void Dispose(bool disposing){if(disposing){_timer.Dispose();_http.Dispose();foreach(var icon in _icons.Values)icon.Dispose();}base.Dispose(disposing);}
}
/// <summary>
/// week_start is in Unix seconds; events stays an empty list when the JSON omits it.
/// </summary>
public sealed class EventCalendarPayload{[JsonPropertyName("week_start")]public long WeekStart{get;set;}[JsonPropertyName("events")]public List<CalendarEvent> Events{get;set;}=[];}
