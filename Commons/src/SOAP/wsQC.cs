using System.ServiceModel;
using System.Xml.Serialization;

namespace ElvaLor.PACS.Tools.FixUp.Commons.SOAP.wsQC
{
    /// <summary>
    /// Client of the QCProcessor's SOAP service wsQC (an .asmx service), built as a generated WCF
    /// client is, with only the operation the tools use.
    /// </summary>
    [ServiceContract(Namespace = "http://tempuri.org/", ConfigurationName = "wsQC.wsQCServiceSoap")]
    public interface wsQCServiceSoap
    {
        [OperationContract(Action = "http://tempuri.org/AddJob", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        dtoQCJobResultList AddJob(dtoQCJob job);
    }

    /// <summary>A batch of QC jobs as XML; with CheckOnly the service only validates it.</summary>
    [XmlType(Namespace = "http://tempuri.org/")]
    public class dtoQCJob
    {
        public bool CheckOnly { get; set; }
        public string Job { get; set; }
    }

    [XmlType(Namespace = "http://tempuri.org/")]
    public class dtoQCJobResultList
    {
        public dtoQCJobResult[] JobResultList { get; set; }
    }

    /// <summary>StatusCode 0 means the job was accepted; otherwise ErrorText says why not.</summary>
    [XmlType(Namespace = "http://tempuri.org/")]
    public class dtoQCJobResult
    {
        public int StatusCode { get; set; }
        public string ErrorText { get; set; }
    }

    public class wsQCServiceSoapClient : ClientBase<wsQCServiceSoap>, wsQCServiceSoap
    {
        public enum EndpointConfiguration
        {
            wsQCServiceSoap,
        }

        public wsQCServiceSoapClient(EndpointConfiguration endpointConfiguration, string remoteAddress)
            : base(new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue }, new EndpointAddress(remoteAddress))
        {
        }

        public dtoQCJobResultList AddJob(dtoQCJob job)
        {
            return Channel.AddJob(job);
        }
    }
}
