/*
 * Stores settings and job state as per-user encrypted JSON files, sends JSON posts to a single
 * validated HTTPS origin, and renders label or receipt content to a Windows printer. Config holds
 * the server address, token and printer choices, while Pending tracks one job's state. JobRunner
 * saves that state before and after printing, so a job left in "printing" after an interruption is
 * refused instead of printed again. Labels builds a PrintDocument whose page handler shrinks the
 * text until it fits the printable area.
 */
using System; using System.Collections.Generic; using System.Drawing; using System.Drawing.Printing; using System.Globalization; using System.IO; using System.Net; using System.Net.Http; using System.Runtime.ExceptionServices; using System.Security; using System.Security.Cryptography; using System.Text; using System.Threading; using System.Threading.Tasks; using System.Web.Script.Serialization;
namespace QualaVo{public sealed class Config{public string Url="https://support.example";public string Token="";public string Printer="";public string ReceiptPrinter="";public bool Startup;}public sealed class Pending{public int Protocol=1;public string DispatchToken="";public string Id="";public string State="";public string Url="";public string AgentHash="";}
public static class Storage{public static string Folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"LanroRio Print Bridge");public static JavaScriptSerializer Json=new JavaScriptSerializer{MaxJsonLength=10*1024*1024};
/// <summary>
/// The bytes go to a ".new" file first and are then swapped in with Replace or Move, so the final
/// file is only ever overwritten as a whole. CurrentUser scope means only the same Windows user can
/// decrypt it.
/// </summary>
public static void Write(string name,object value){Directory.CreateDirectory(Folder);byte[] data=ProtectedData.Protect(Encoding.UTF8.GetBytes(Json.Serialize(value)),null,DataProtectionScope.CurrentUser);string final=Path.Combine(Folder,name),temp=final+".new";File.WriteAllBytes(temp,data);if(File.Exists(final))File.Replace(temp,final,null);else File.Move(temp,final);}
/// <summary>
/// A missing file yields a default-constructed T, so the first run gets default settings. Unprotect
/// throws if the file is corrupt or belongs to another user.
/// </summary>
public static T Read<T>(string name) where T:new(){string path=Path.Combine(Folder,name);if(!File.Exists(path))return new T();return Json.Deserialize<T>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path),null,DataProtectionScope.CurrentUser)));}
public static string Origin(string value){Uri u;if(!Uri.TryCreate(value.Trim(),UriKind.Absolute,out u)||u.Scheme!="https"||u.UserInfo!=""||u.Query!=""||u.Fragment!=""||u.AbsolutePath!="/")throw new InvalidOperationException("Enter the HTTPS website address without a page path.");return u.GetLeftPart(UriPartial.Authority);}
/// <summary>
/// Returns the Base64 text of the SHA-256 digest of the token's UTF-8 bytes.
/// </summary>
public static string TokenHash(string token){using(SHA256 sha=SHA256.Create())return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(token)));}}
/// <summary>
/// Redirects are not followed, so a 3xx reply counts as a non-success status in Post and throws.
/// The constructor throws through Origin before any client is built if the URL fails validation.
/// </summary>
public sealed class Api:IDisposable{readonly HttpClient client;readonly string origin;public static HttpClientHandler Handler(){return new HttpClientHandler {AllowAutoRedirect=false};}public Api(Config config):this(config,Handler()){}public Api(Config config,HttpMessageHandler handler){origin=Storage.Origin(config.Url);client=new HttpClient(handler);client.Timeout=TimeSpan.FromSeconds(20);client.MaxResponseContentBufferSize=10*1024*1024;client.DefaultRequestHeaders.Add("Authorization","Print "+config.Token);client.DefaultRequestHeaders.Add("User-Agent","DravoRia-Print-Agent/2.0");}
/// <summary>
/// The path is appended directly to the origin, so it must begin with "/". A non-2xx status throws
/// without reading the body.
/// </summary>
public async Task<Dictionary<string,object>> Post(string path,object payload){using(var content=new StringContent(Storage.Json.Serialize(payload),Encoding.UTF8,"application/json"))using(var response=await client.PostAsync(origin+path,content)){if(!response.IsSuccessStatusCode)throw new InvalidOperationException("Server returned HTTP "+(int)response.StatusCode+". Check enrollment and connection.");string text=await response.Content.ReadAsStringAsync();if(text.Length>10*1024*1024)throw new InvalidOperationException("Server response was too large.");return Storage.Json.Deserialize<Dictionary<string,object>>(text);}}public void Dispose(){client.Dispose();}}
/// <summary>
/// The caller's Pending must be "new". If print throws, the saved state stays "printing" and later
/// calls reject the job. "accepted" is saved before acknowledge runs, so a failed acknowledgement
/// still does not allow a reprint.
/// </summary>
public static class JobRunner{public static async Task PrintOnce(Pending pending,Action<Pending> save,Action print,Func<Task> acknowledge){if(pending.State!="new")throw new InvalidOperationException("This job was already attempted; review it before retrying.");pending.State="printing";save(pending);await Task.Run(print);pending.State="accepted";save(pending);await acknowledge();}}
public static class Labels{public static Dictionary<string,object> Sample(){return new Dictionary<string,object>{{"ticket_id","TBM-TEST"},{"device","Printer setup test"},{"model","Windows driver settings"},{"serial_number","TEST-12345"}};}
/// <summary>
/// A missing key gives "". Control characters, newlines included, are dropped before truncation, so
/// "AB\nC" with limit 2 gives "AB".
/// </summary>
public static string Text(Dictionary<string,object> label,string key,int limit){object value;string raw=label.TryGetValue(key,out value)?Convert.ToString(value):"";StringBuilder sb=new StringBuilder();foreach(char c in raw)if(!char.IsControl(c))sb.Append(c);return sb.ToString(0,Math.Min(limit,sb.Length));}
/// <summary>
/// Throws for a blank name or for a printer that Windows does not report as valid.
/// </summary>
public static PrinterSettings Settings(string name){PrinterSettings settings=new PrinterSettings{PrinterName=name};if(String.IsNullOrWhiteSpace(name)||!settings.IsValid)throw new InvalidOperationException("Choose an installed Windows printer.");return settings;}
public static PrintDocument Document(string printer,Dictionary<string,object> label){PrinterSettings settings=Settings(printer);PrintDocument doc=new PrintDocument();doc.PrinterSettings=settings;doc.DefaultPageSettings=settings.DefaultPageSettings;if(Text(label,"document_type",20)=="receipt"){
// PaperSize uses hundredths of an inch: 228 and 315 are about 58 mm and 80 mm wide, and 850 by
// 1100 is Letter. Any other paper value keeps the driver default.
string paper=Text(label,"paper",16);if(paper=="58mm"||paper=="80mm")doc.DefaultPageSettings.PaperSize=new PaperSize(paper,paper=="58mm"?228:315,800);else if(paper=="letter")doc.DefaultPageSettings.PaperSize=new PaperSize("Letter",850,1100);}doc.OriginAtMargins=false;doc.DocumentName="DravoRia "+Text(label,"ticket_id",60);doc.PrintController=new StandardPrintController();
// Content is inset 4 units on each side of the printable area, and the document always has one
// page.
doc.PrintPage+=delegate(object sender,PrintPageEventArgs e){RectangleF area=e.PageSettings.PrintableArea;Draw(e.Graphics,new RectangleF(4,4,area.Width-8,area.Height-8),label);e.HasMorePages=false;};return doc;}
public static void Draw(Graphics graphics,RectangleF bounds,Dictionary<string,object> label){
if(bounds.Width<30||bounds.Height<30)throw new InvalidOperationException("The printable area is too small. Check the printer's Windows preferences.");
string logo=Text(label,"logo_b64",350000);
// The height is capped at 32 or 22% of the bounds, the width at the bounds width, and the height
// is then recomputed to keep the aspect ratio. With a 200x100 image in 150x200 bounds, h=32 and
// w=64.
if(logo!=""){using(MemoryStream ms=new MemoryStream(Convert.FromBase64String(logo)))using(Image img=Image.FromStream(ms)){float h=Math.Min(32,bounds.Height*0.22f),w=Math.Min(bounds.Width,img.Width*h/img.Height);h=img.Height*w/img.Width;graphics.DrawImage(img,new RectangleF(bounds.X,bounds.Y,w,h));bounds=new RectangleF(bounds.X,bounds.Y+h+3,bounds.Width,bounds.Height-h-3);}}
string heading=Text(label,"heading",240);if(heading=="")heading=Text(label,"ticket_id",60);
// The device line is always added, even when empty, and a serial number takes precedence over an
// asset tag.
List<string> listed=new List<string>();listed.Add(Text(label,"device",100));string model=Text(label,"model",80),serial=Text(label,"serial_number",80),asset=Text(label,"asset_tag",80);if(model!="")listed.Add("Model: "+model);if(serial!="")listed.Add("SN: "+serial);else if(asset!="")listed.Add("Asset: "+asset);
// A "body" entry replaces the list entirely and bypasses Text, so its newlines survive and it has
// no length limit.
string body=String.Join("\n",listed);if(label.ContainsKey("body"))body=Convert.ToString(label["body"]);
string business=Text(label,"business_name",100);if(business!="")body=business+"\n"+body;
// Heading sizes step from 11 down to 5 by 0.5, with the body two points smaller but never below 5.
// At heading size 6 the body is 5. The first size at which both heights plus the 4-unit gap fit is
// drawn.
for(float size=11;size>=5;size-=0.5f)using(Font headingFont=new Font("Arial",size,FontStyle.Bold),bodyFont=new Font("Arial",Math.Max(5,size-2),FontStyle.Regular)){SizeF a=graphics.MeasureString(heading,headingFont,(int)bounds.Width),b=graphics.MeasureString(body,bodyFont,(int)bounds.Width);if(a.Height+b.Height+4>bounds.Height)continue;graphics.DrawString(heading,headingFont,Brushes.Black,new RectangleF(bounds.X,bounds.Y,bounds.Width,a.Height));graphics.DrawString(body,bodyFont,Brushes.Black,new RectangleF(bounds.X,bounds.Y+a.Height+4,bounds.Width,b.Height));return;}throw new InvalidOperationException("This label does not fit the selected paper. Choose a larger paper size in Windows preferences.");}}
}
