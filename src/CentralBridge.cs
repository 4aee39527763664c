using System; using System.Collections.Generic; using System.Drawing.Printing; using System.Threading.Tasks;
namespace QualaVo{
/// <summary>
/// The website decides which printer each job goes to, so the bridge reports every installed printer
/// with its default paper (in hundredths of an inch) and the saved label and receipt printers.
/// </summary>
public static class CentralBridge{public static Task Report(Api api,Config config){List<object> printers=new List<object>();foreach(string name in PrinterSettings.InstalledPrinters){PaperSize paper=new PrinterSettings{PrinterName=name}.DefaultPageSettings.PaperSize;printers.Add(new{name,paper=paper.PaperName,width=paper.Width,height=paper.Height});}return api.Post("/api/v1/print/agent/v2/printers",new{printers,label_printer=config.Printer,receipt_printer=config.ReceiptPrinter});}
/// <summary>
/// The job names its printer; a blank or unknown one is refused by Labels.Settings.
/// </summary>
public static void Print(Dictionary<string,object> job,Dictionary<string,object> document){object printer;job.TryGetValue("printer",out printer);using(PrintDocument doc=Labels.Document(Convert.ToString(printer),document))doc.Print();}}
}
