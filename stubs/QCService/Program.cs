// Stand-in for the QCProcessor's SOAP service wsQC: serves the operation AddJob on
// http://localhost:8180/ws/wsQC/wsQC.asmx.
// It checks the job XML (Batch/Job with Action Split, Move or Edit, with Source and Target or
// Substitutions), answers StatusCode 0 for a well-formed job of a known action and a non-zero
// StatusCode with an ErrorText otherwise, and prints each job it accepts. It changes no database.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace QCService
{
    static class Program
    {
        static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/", Service = "http://tempuri.org/", Batch = "DicomWeb";

        static void Main()
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:8180/ws/wsQC/");
            listener.Start();
            Console.WriteLine("QC service stand-in listening on " + listener.Prefixes.First());
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                var (code, error) = Check(body);
                var response = new XElement(Soap + "Envelope", new XElement(Soap + "Body",
                    new XElement(Service + "AddJobResponse", new XElement(Service + "AddJobResult", new XElement(Service + "JobResultList",
                        new XElement(Service + "dtoQCJobResult", new XElement(Service + "StatusCode", code), new XElement(Service + "ErrorText", error)))))));
                byte[] bytes = Encoding.UTF8.GetBytes(response.ToString(SaveOptions.DisableFormatting));
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.OutputStream.Write(bytes);
                context.Response.Close();
            }
        }

        /// <summary>Status code and error text for one AddJob request.</summary>
        static (int, string) Check(string request)
        {
            XElement job;
            try
            {
                string text = XDocument.Parse(request).Descendants(Service + "Job").Single().Value;
                job = XDocument.Parse(text).Root.Element(Batch + "Job");
            }
            catch (Exception e) when (e is XmlException || e is InvalidOperationException || e is NullReferenceException)
            {
                return (2, "Malformed job: " + e.Message);
            }
            if (job == null)
                return (2, "Malformed job: no Batch/Job");
            string action = (string)job.Element(Batch + "Action");
            XElement source = job.Element(Batch + "Source"), target = job.Element(Batch + "Target");
            string missing;
            switch (action)
            {
                case "Split":
                    missing = source?.Element(Batch + "StudyInstanceUID") == null ? "Source/StudyInstanceUID"
                        : target?.Element(Batch + "PatientID") == null ? "Target/PatientID" : null;
                    break;
                case "Move":
                    missing = source?.Element(Batch + "StudyInstanceUID") == null ? "Source/StudyInstanceUID"
                        : target?.Element(Batch + "PatientKey") == null ? "Target/PatientKey" : null;
                    break;
                case "Edit":
                    missing = source?.Element(Batch + "PatientKey") == null ? "Source/PatientKey"
                        : job.Element(Batch + "Substitutions")?.Elements(Batch + "Tag").Any() != true ? "Substitutions/Tag" : null;
                    break;
                default:
                    return (3, "Unknown action " + action);
            }
            if (missing != null)
                return (4, action + " job without " + missing);
            Console.WriteLine("Accepted " + job.ToString(SaveOptions.DisableFormatting));
            return (0, "");
        }
    }
}
