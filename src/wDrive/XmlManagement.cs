/*
 * Finds a user's disk quota in MB in an XML file, whose path comes from the
 * wDriveSpaceUsageMngmtPath setting or, when that setting is empty, is SpaceUsageManagement.xml in
 * the site root.
 */
using System.ServiceModel;
using System;
using System.Xml;
using System.Configuration;
using System.Web.Hosting;

namespace wDrive
{
    public class XmlManagement
    {
        public string getMaxDiskSpaceAllowedByUserInMB(string userName)
        {
            XmlDocument doc = new XmlDocument();
            if (ConfigurationManager.AppSettings["wDriveSpaceUsageMngmtPath"].ToString().Equals(""))
            {
                doc.Load(HostingEnvironment.MapPath("~/SpaceUsageManagement.xml"));
            }
            else
            {
                doc.Load(ConfigurationManager.AppSettings["wDriveSpaceUsageMngmtPath"].ToString());
            }
            
            XmlNodeList node;
            node = doc.SelectNodes("/users/user/userName");
            for (int i = 0; i < node.Count; i++)
            {
                if (node[i].InnerText.ToLower().Equals(userName.ToLower()))
                {
                    // The first userName that matches without regard to case decides, and a
                    // missing maximumDiskUsageAllowedInMB sibling gives an empty string.
                    return node[i].ParentNode["maximumDiskUsageAllowedInMB"]?.InnerText ?? "";
                }
            }
            return "";
        }
    }
}
