// Stand-in for the diagnosis library's driver-property provider: GetUPB and SetUPB on the machine file's driverProperties.
using System;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace Hp.PrintScanDoctor.FunctionProvider
{
    public class HallasanProvider
    {
        public string RunCommand(string command, string inputXml)
        {
            XElement request = XElement.Parse(inputXml);
            string queue = request.Element("QUEUE").Value.Trim();
            var properties = request.Element("PROPERTIES").Elements("PROPERTY");

            switch (command)
            {
                case "GetUPB":
                    JToken stored = StandInMachine.Load()["driverProperties"]?[queue];
                    return new XElement("PARAM", new XElement("QUEUE", queue),
                        new XElement("PROPERTIES", properties.Select(property => new XElement("PROPERTY",
                            new XAttribute("name", (string)property.Attribute("name")),
                            (string)stored?[(string)property.Attribute("name")] ?? "")))).ToString();

                case "SetUPB":
                    StandInMachine.Update(machine =>
                    {
                        JObject all = machine["driverProperties"] as JObject ?? (JObject)(machine["driverProperties"] = new JObject());
                        JObject queueProperties = all[queue] as JObject ?? (JObject)(all[queue] = new JObject());
                        foreach (XElement property in properties)
                        {
                            queueProperties[(string)property.Attribute("name")] = property.Value;
                        }
                    });
                    return "<RESULT>Success</RESULT>";

                default:
                    throw new NotSupportedException("Command [" + command + "] is refused");
            }
        }
    }
}
