/*
 * Reads and writes Dropbox file properties through Chilkat REST and JSON objects. It finds or
 * creates the property template named "LAS Tag", writes four tag values into a file's property
 * group, and reads those values back. It also converts tag text between its two encoded forms and
 * turns pattern results into XML text. The network methods work on a Rest object that the caller
 * supplies and connects, except the GetTemplateIDFromDropbox(string) overload, which opens its own
 * connection. Headers carry state between calls: GetUserTeamMemberID clears them, so the headers a
 * request needs are added after it. The remaining types are XML-serialization shapes with short
 * element names, plus plain structs for pattern and failure records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Chilkat;
using DAL;
using DDEngine;
using System.Xml.Serialization;
using Newtonsoft.Json;
using XMLManager;
using System.Security;

namespace DDCDropBox
{
    /// <summary>
    /// Owns only a Component and a Logs instance. Each Rest object it works on belongs to the
    /// caller, except the one created inside GetTemplateIDFromDropbox(string).
    /// </summary>
    public class Tagging : IDisposable
    {
        /// <summary>
        /// Set once by Dispose(bool), so any later Dispose call does nothing.
        /// </summary>
        private bool disposed;
        private System.ComponentModel.Component component = new System.ComponentModel.Component();
        private Logs log = new Logs();

        /// <summary>
        /// Sends the four tags as one property group under the file's template id, first through
        /// properties/add. If that response mentions an error, it sends the same body again through
        /// properties/overwrite. The result is the success flag of the last request call, not a
        /// reading of the response body. If an exception occurs, the method returns whatever value
        /// bResult held when it was thrown.
        /// </summary>
        public bool TagIntoFile(Chilkat.Rest rest, DropBoxFileDetail objDropBoxFileDetail, string Tag1, string Tag2, string Tag3, string Tag4, string lAuthenticationString)
        {
            bool bResult = false;
            try
            {
                rest.ClearAllHeaders();
                // GetUserTeamMemberID clears all headers again, so the three headers below must be
                // added after this call or they would be lost.
                string strTeamMemberId = GetUserTeamMemberID(rest, lAuthenticationString);
                rest.AddHeader("Content-Type", "application/json");
                rest.AddHeader("Authorization", "Bearer " + lAuthenticationString);
                // This header makes a team-scoped token act for the given member, using the id
                // found just above.
                rest.AddHeader("Dropbox-API-Select-User", strTeamMemberId);

                Chilkat.JsonObject jsonAdd = new Chilkat.JsonObject();
                jsonAdd.UpdateString("path", objDropBoxFileDetail.strFilePath);
                // Each indexed JSON path builds part of the array, so fields[0] to fields[3]
                // become four name/value objects inside property_groups[0].
                jsonAdd.UpdateString("property_groups[0].template_id", objDropBoxFileDetail.strTemplateID);
                jsonAdd.UpdateString("property_groups[0].fields[0].name", "SysazoTag1");
                jsonAdd.UpdateString("property_groups[0].fields[0].value", Tag1);
                jsonAdd.UpdateString("property_groups[0].fields[1].name", "SysazoTag2");
                jsonAdd.UpdateString("property_groups[0].fields[1].value", Tag2);
                jsonAdd.UpdateString("property_groups[0].fields[2].name", "SysazoTag3");
                jsonAdd.UpdateString("property_groups[0].fields[2].value", Tag3);
                jsonAdd.UpdateString("property_groups[0].fields[3].name", "SysazoTag4");
                jsonAdd.UpdateString("property_groups[0].fields[3].value", Tag4);
                rest.AddHeader("Content-Type", "application/json");

                Chilkat.StringBuilder sbAddRequest = new Chilkat.StringBuilder();
                jsonAdd.EmitSb(sbAddRequest);
                Chilkat.StringBuilder sbAddResponse = new Chilkat.StringBuilder();
                bResult = rest.FullRequestSb("POST", "/2/file_properties/properties/add", sbAddRequest, sbAddResponse);

                // Passing true makes this a case-sensitive search for "error" anywhere in the
                // body, so any error kind leads to the overwrite. bResult is reset first, so an
                // exception before the overwrite completes reports false.
                if (sbAddResponse.Contains("error", true))
                {
                    bResult = false;
                    Chilkat.JsonObject jsonOverwrite = new Chilkat.JsonObject();
                    jsonOverwrite.UpdateString("path", objDropBoxFileDetail.strFilePath);
                    jsonOverwrite.UpdateString("property_groups[0].template_id", objDropBoxFileDetail.strTemplateID);
                    jsonOverwrite.UpdateString("property_groups[0].fields[0].name", "SysazoTag1");
                    jsonOverwrite.UpdateString("property_groups[0].fields[0].value", Tag1);
                    jsonOverwrite.UpdateString("property_groups[0].fields[1].name", "SysazoTag2");
                    jsonOverwrite.UpdateString("property_groups[0].fields[1].value", Tag2);
                    jsonOverwrite.UpdateString("property_groups[0].fields[2].name", "SysazoTag3");
                    jsonOverwrite.UpdateString("property_groups[0].fields[2].value", Tag3);
                    jsonOverwrite.UpdateString("property_groups[0].fields[3].name", "SysazoTag4");
                    jsonOverwrite.UpdateString("property_groups[0].fields[3].value", Tag4);
                    rest.AddHeader("Content-Type", "application/json");

                    Chilkat.StringBuilder sbOverwriteRequest = new Chilkat.StringBuilder();
                    jsonOverwrite.EmitSb(sbOverwriteRequest);
                    Chilkat.StringBuilder sbOverwriteResponse = new Chilkat.StringBuilder();
                    bResult = rest.FullRequestSb("POST", "/2/file_properties/properties/overwrite", sbOverwriteRequest, sbOverwriteResponse);
                }
            }
            catch (Exception)
            {
            }
            return bResult;
        }

        /// <summary>
        /// Asks which team member owns the admin token and takes the team_member_id value from the
        /// raw response text rather than parsing the JSON. The match therefore depends on the exact
        /// key, the space after the colon and the "\"," that follows the value. The transport
        /// result is not checked, and an exception returns an empty string.
        /// </summary>
        public string GetUserTeamMemberID(Chilkat.Rest rest, string authenticationString)
        {
            string strTeamMemberId = "";
            try
            {
                // Removes every header on the caller's Rest, including any the caller set before
                // this call.
                rest.ClearAllHeaders();
                rest.AddHeader("Authorization", "Bearer " + authenticationString);
                Chilkat.StringBuilder sbResponse = new Chilkat.StringBuilder();
                rest.FullRequestNoBodySb("POST", "/2/team/token/get_authenticated_admin", sbResponse);
                strTeamMemberId = sbResponse.GetAfterBetween("{\"team_member_id\": \"", "", "\",");
            }
            catch (Exception)
            {
            }
            return strTeamMemberId;
        }

        /// <summary>
        /// Unlocks the Chilkat bundle, which in Chilkat applies process-wide. It returns true and
        /// logs success, or logs the reason and returns false when the unlock is refused or throws.
        /// </summary>
        public bool UnBlockApi()
        {
            try
            {
                Chilkat.Global glob = new Chilkat.Global();
                if (!glob.UnlockBundle("YOUR_CHILKAT_UNLOCK_CODE"))
                {
                    string strError = "Error: Chilkat Licensing Error";
                    log.LogFile("Error: UnBlockApi " + strError, "");
                    return false;
                }
                log.LogFile("Unblocked Succesfully!", "");
                return true;
            }
            catch (Exception ex)
            {
                log.LogFile("Error: UnBlockApi " + ex.Message.ToString(), "");
                return false;
            }
        }

        /// <summary>
        /// Returns the detail's template id, turning null into an empty string; no request is made.
        /// </summary>
        public string GetTemplateIDFromFile(DropBoxFileDetail objDropBoxFileDetail)
        {
            string strTemplateId = string.Empty;
            if (!string.IsNullOrEmpty(objDropBoxFileDetail.strTemplateID))
                strTemplateId = objDropBoxFileDetail.strTemplateID;
            return strTemplateId;
        }

        /// <summary>
        /// Maps '*' to '&lt;' and ';' to '&gt;', so "*Secret;" becomes "&lt;Secret&gt;".
        /// GetDBxTag(GetDBxTag2(s)) returns s only when s contains no '*' or ';': for example,
        /// "a*b" comes back as "a&lt;b". A null argument throws NullReferenceException.
        /// </summary>
        public string GetDBxTag(string strTag)
        {
            string strResult = strTag.Replace("*", "<");
            strResult = strResult.Replace(";", ">");
            return strResult;
        }

        /// <summary>
        /// Replaces '&lt;' with '*' and '&gt;' with ';', so "&lt;Secret&gt;" becomes "*Secret;".
        /// This is the form GetTagsFromDRX reads.
        /// </summary>
        public string GetDBxTag2(string strTag)
        {
            string strResult = strTag.Replace("<", "*");
            strResult = strResult.Replace(">", ";");
            return strResult;
        }

        /// <summary>
        /// Fetches the file's metadata with only this template's property group included, and
        /// returns the group's fields as name-to-value pairs. Fields are read by position 0 to 3 in
        /// each returned group. Dictionary.Add throws on a repeated name; the catch then returns
        /// the pairs added before it, so a second group with the same field names ends the loop.
        /// </summary>
        public Dictionary<string, string> GetTagFromFile(Chilkat.Rest rest, DropBoxFileDetail objDropBoxFileDetail, string lAuthenticationString)
        {
            Dictionary<string, string> mapTags = new Dictionary<string, string>();
            try
            {
                rest.ClearAllHeaders();
                string strTeamMemberId = GetUserTeamMemberID(rest, lAuthenticationString);

                Chilkat.JsonObject jsonRequest = new Chilkat.JsonObject();
                jsonRequest.UpdateString("path", objDropBoxFileDetail.strFilePath);
                // The quoted segment sets a key literally named .tag, giving {".tag":
                // "filter_some", "filter_some": [id]} inside include_property_groups.
                jsonRequest.UpdateString("include_property_groups.\".tag\"", "filter_some");
                jsonRequest.UpdateString("include_property_groups.filter_some[0]", objDropBoxFileDetail.strTemplateID);

                rest.AddHeader("Content-Type", "application/json");
                rest.AddHeader("Authorization", "Bearer " + lAuthenticationString);
                rest.AddHeader("Dropbox-API-Select-User", strTeamMemberId);

                string strResponse = rest.FullRequestString("POST", "/2/files/get_metadata", jsonRequest.Emit());

                Chilkat.JsonObject jsonResponse = new Chilkat.JsonObject();
                jsonResponse.Load(strResponse);
                jsonResponse.EmitCompact = false;
                // Writes the whole response to the console in indented form; EmitCompact = false
                // affects only this output.
                Console.WriteLine(jsonResponse.Emit());

                int groupCount = jsonResponse.SizeOfArray("property_groups");
                for (int index = 0; index < groupCount; index++)
                {
                    jsonResponse.I = index;
                    mapTags.Add(jsonResponse.StringOf("property_groups[i].fields[0].name"), jsonResponse.StringOf("property_groups[i].fields[0].value"));
                    mapTags.Add(jsonResponse.StringOf("property_groups[i].fields[1].name"), jsonResponse.StringOf("property_groups[i].fields[1].value"));
                    mapTags.Add(jsonResponse.StringOf("property_groups[i].fields[2].name"), jsonResponse.StringOf("property_groups[i].fields[2].value"));
                    mapTags.Add(jsonResponse.StringOf("property_groups[i].fields[3].name"), jsonResponse.StringOf("property_groups[i].fields[3].value"));
                }
            }
            catch (Exception)
            {
            }
            return mapTags;
        }

        /// <summary>
        /// Returns the text between the first '*' and the next ';' after it, so "x*Internal;y"
        /// gives "Internal". If there is no ';', everything after the '*' is returned ("a*b" gives
        /// "b"). If there is no '*', or the input is null or empty, the result is an empty string.
        /// </summary>
        public string GetTagsFromDRX(string oldValue)
        {
            string strTags = string.Empty;
            try
            {
                if (!string.IsNullOrEmpty(oldValue))
                {
                    int startIndex = oldValue.IndexOf("*");
                    if (startIndex >= 0)
                    {
                        strTags = oldValue.Substring(startIndex + 1);
                        int endIndex = strTags.IndexOf(";");
                        if (endIndex >= 0)
                            strTags = strTags.Substring(0, endIndex);
                    }
                }
            }
            catch (Exception)
            {
            }
            return strTags;
        }

        /// <summary>
        /// Builds the pattern XML by string concatenation, escaping the pattern and template names.
        /// The template element is added only for the database form.
        /// </summary>
        public string GetSerializeString(Dictionary<string, PatternElement> mapPatternCollection, bool bForDB = false)
        {
            string strPatterns = string.Empty;
            // The element names match PatternDRxDDCSet and PatternDRxDDC. For example, an entry
            // "SSN" with RiskLevel 3, count 2, Confidence "High" and Monetary 0 gives
            // <ps><p><n>SSN</n><rl>3</rl><c>2</c><cn>High</cn><mv>0</mv></p></ps>. An empty map
            // gives <ps></ps>.
            foreach (KeyValuePair<string, PatternElement> pattern in mapPatternCollection)
            {
                // SecurityElement.Escape turns <, >, &, quote and apostrophe into entities, so a
                // key A&B is written as A&amp;B. RiskLevel, count and Monetary are ints and are
                // written as plain digits.
                strPatterns += "<p><n>" + SecurityElement.Escape(pattern.Key)
                    + "</n><rl>" + pattern.Value.RiskLevel
                    + "</rl><c>" + pattern.Value.count
                    + "</c><cn>" + pattern.Value.Confidence
                    + "</cn><mv>" + pattern.Value.Monetary + "</mv>";
                if (bForDB)
                    strPatterns += "<t>" + SecurityElement.Escape(pattern.Value.TemplateNames) + "</t>";
                strPatterns += "</p>";
            }
            return "<ps>" + strPatterns + "</ps>";
        }

        /// <summary>
        /// Creates the "LAS Tag" template that isSysazoTemplate later detects by name. Returns the
        /// new id, or empty on transport failure or HTTP 400 or above.
        /// </summary>
        public string CreateNewTemplate(Chilkat.Rest rest, string strAccessToken)
        {
            Chilkat.JsonObject jsonTemplate = new Chilkat.JsonObject();
            jsonTemplate.UpdateString("name", "LAS Tag");
            jsonTemplate.UpdateString("description", "These properties describe how confidential this file or folder is.");
            jsonTemplate.UpdateString("fields[0].name", "Sysazo Policy");
            jsonTemplate.UpdateString("fields[0].description", "This is the security policy of the file or folder described.\r\nPolicies can be Confidential, Public or Internal.");
            jsonTemplate.UpdateString("fields[0].type", "string");
            // Only Content-Type is added here. The request carries whatever other headers the
            // caller's Rest already holds, so authorization must be set on it beforehand.
            rest.AddHeader("Content-Type", "application/json");

            Chilkat.StringBuilder sbRequest = new Chilkat.StringBuilder();
            jsonTemplate.EmitSb(sbRequest);
            Chilkat.StringBuilder sbResponse = new Chilkat.StringBuilder();
            if (!rest.FullRequestSb("POST", "/2/file_properties/templates/add_for_user", sbRequest, sbResponse))
            {
                log.LogFile(rest.LastErrorText, "");
                return string.Empty;
            }

            // The status is checked only after the request has completed, so it always refers to a
            // received response.
            int statusCode = rest.ResponseStatusCode;
            if (statusCode >= 400)
            {
                log.LogFile("Response Status Code = " + Convert.ToString(statusCode), "");
                log.LogFile("Response Header:", "");
                log.LogFile(rest.ResponseHeader, "");
                log.LogFile("Response Body:", "");
                log.LogFile(sbResponse.GetAsString(), "");
                return string.Empty;
            }

            // The id is cut from the raw text, which relies on the body containing {"template_id":
            // " with that spacing and ending the value with "}.
            return sbResponse.GetAfterBetween("{\"template_id\": \"", "", "\"}");
        }

        /// <summary>
        /// Opens its own TLS connection on port 443 and lists the team's templates. It returns the
        /// first id whose team-scope template text contains "LAS Tag". It returns an empty string
        /// on connection failure, when nothing matches, or on any exception, which is logged. The
        /// using declaration disposes the Rest object when the method exits.
        /// </summary>
        public string GetTemplateIDFromDropbox(string strAccessToken)
        {
            string strTemplateId = string.Empty;
            using Chilkat.Rest rest = new Chilkat.Rest();
            try
            {
                bool bTls = true;
                int port = 443;
                bool bAutoReconnect = true;
                // With auto-reconnect, Chilkat may reopen the connection if it drops between the
                // list request and the per-template requests.
                if (!rest.Connect("api.dropboxapi.com", port, bTls, bAutoReconnect))
                {
                    log.LogFile("ConnectFailReason: " + Convert.ToString(rest.ConnectFailReason), "");
                    log.LogFile(rest.LastErrorText, "");
                    return string.Empty;
                }

                rest.AddHeader("Content-Type", "application/json");
                rest.AddHeader("Authorization", "Bearer " + strAccessToken);
                Chilkat.JsonObject jsonRequest = new Chilkat.JsonObject();
                string strResponse = rest.FullRequestString("POST", "/2/file_properties/templates/list_for_team", jsonRequest.Emit());

                string[] templateIds = null;
                // The body is read as keys mapped to string arrays, for example {"template_ids":
                // ["a","b"]}. A body whose values are not string arrays, such as an error object,
                // makes Json.NET throw, and the catch logs it.
                Dictionary<string, string[]> mapResponse = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(strResponse);
                if (mapResponse != null)
                {
                    // Each pass overwrites templateIds, so only the last key's array is kept.
                    foreach (KeyValuePair<string, string[]> entry in mapResponse)
                        templateIds = entry.Value;

                    if (templateIds != null)
                    {
                        foreach (string templateId in templateIds)
                        {
                            // Each check is a further request on the same connection. The loop
                            // stops at the first match, so list order decides which of several
                            // matching templates is returned.
                            if (isSysazoTemplate(rest, templateId, "team"))
                            {
                                strTemplateId = templateId;
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.LogFile("Error : " + ex.Message, "");
            }
            return strTemplateId;
        }

        /// <summary>
        /// Runs the same search in user scope on the caller's Rest. It adds no Authorization
        /// header, so one must already be on the Rest. A null or empty response skips parsing and
        /// returns an empty string.
        /// </summary>
        public string GetTemplateIDFromDropbox(Chilkat.Rest rest, string strAccessToken)
        {
            string strTemplateId = string.Empty;
            try
            {
                Chilkat.JsonObject jsonRequest = new Chilkat.JsonObject();
                rest.AddHeader("Content-Type", "application/json");
                Chilkat.StringBuilder sbResponse = new Chilkat.StringBuilder();
                rest.FullRequestNoBodySb("POST", "/2/file_properties/templates/list_for_user", sbResponse);
                string strResponse = rest.FullRequestString("POST", "/2/file_properties/templates/list_for_user", jsonRequest.Emit());

                string[] templateIds = null;
                if (!string.IsNullOrEmpty(strResponse))
                {
                    Dictionary<string, string[]> mapResponse = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(strResponse);
                    if (mapResponse != null)
                    {
                        foreach (KeyValuePair<string, string[]> entry in mapResponse)
                            templateIds = entry.Value;

                        if (templateIds != null)
                        {
                            foreach (string templateId in templateIds)
                            {
                                if (isSysazoTemplate(rest, templateId))
                                {
                                    strTemplateId = templateId;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.LogFile("Error : " + ex.Message, "");
            }
            return strTemplateId;
        }

        /// <summary>
        /// Reads the template on the route of its scope ("user" or "team"). Matches on the name
        /// text anywhere in the response, so another template mentioning "LAS Tag" also matches.
        /// </summary>
        public bool isSysazoTemplate(Chilkat.Rest rest, string strTempID, string strScope = "user")
        {
            Chilkat.JsonObject jsonRequest = new Chilkat.JsonObject();
            jsonRequest.UpdateString("template_id", strTempID);
            rest.AddHeader("Content-Type", "application/json");
            // strScope becomes the route's last part, giving get_for_user or get_for_team.
            string strResponse = rest.FullRequestString("POST", "/2/file_properties/templates/get_for_" + strScope, jsonRequest.Emit());
            return strResponse.Contains("LAS Tag");
        }

        /// <summary>
        /// Runs the dispose pattern, suppresses finalization, then forces a full garbage collection
        /// and waits for pending finalizers. Any exception is swallowed.
        /// </summary>
        public void Dispose()
        {
            try
            {
                Dispose(true);
                GC.SuppressFinalize(this);
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            catch { }
        }

        /// <summary>
        /// The disposed flag makes repeated calls do nothing. The Component is released only when
        /// disposing is true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                    component.Dispose();
                disposed = true;
            }
        }
    }

    #region XmlStructureForDropBoxOnly
    /// <summary>
    /// A plain value record of one failed item; most of its fields match elements of
    /// PatternDRxCollection. Being a struct, it is copied on assignment.
    /// </summary>
    public struct FailedDataTable
    {
        public int ProfileId;
        public string ClassifierType;
        public string AgentServer;
        public string FilePath;
        public int FileId;
        public string FolderPath;
        public string FileName;
        public string ObjectType;
        public string ErrorMessage;
        public string ErrorTime;
        public string Criticality;
        public string ServerName;
    }

    /// <summary>
    /// XmlElement on an array writes each item directly under the root with no wrapper element,
    /// giving
    /// &lt;tps&gt;&lt;tp&gt;…&lt;/tp&gt;&lt;tp&gt;…&lt;/tp&gt;&lt;fp&gt;…&lt;/fp&gt;&lt;lmdt&gt;…&lt;/lmdt&gt;&lt;/tps&gt;.
    /// </summary>
    [Serializable]
    [XmlRoot("tps")]
    public class Templates
    {
        [XmlElement("tp")]
        public TagTemplate[] Template
        {
            get;
            set;
        }

        [XmlElement("fp")]
        public string FilePath
        {
            get;
            set;
        }

        [XmlElement("lmdt")]
        public string LastModificationTime
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Part of the chain Templates → TagTemplate (tp) → XmlTag (tg) → PatternDDC (p). Each level
    /// holds repeated elements of the next.
    /// </summary>
    public class TagTemplate
    {
        [XmlElement("n")]
        public string Name
        {
            get;
            set;
        }

        [XmlElement("tg")]
        public XmlTag[] Tags
        {
            get;
            set;
        }
    }

    public class XmlTag
    {
        [XmlElement("n")]
        public string Name
        {
            get;
            set;
        }

        [XmlElement("p")]
        public PatternDDC[] Patterns
        {
            get;
            set;
        }
    }
    #endregion XmlStructureForDropBoxOnly

    #region New xml structure to manage all profile at a single time

    /// <summary>
    /// Root TV of the profile-wide form: TV holds pfs elements (PatternDRxCollection), each holds
    /// ps sets (PatternDRxDDCSet), and each set holds p items (PatternDRxDDC). The last two levels
    /// use the element names GetSerializeString writes.
    /// </summary>
    [Serializable]
    [XmlRoot("TV")]
    public class PatternDRxTotalValue
    {
        [XmlElement("pfs")]
        public PatternDRxCollection[] PatternCollection
        {
            get;
            set;
        }
    }

    /// <summary>
    /// XmlRoot applies only when this type is serialized on its own. Nested under TV, the element
    /// name comes from the XmlElement on PatternCollection, which is also pfs.
    /// </summary>
    [Serializable]
    [XmlRoot("pfs")]
    public class PatternDRxCollection
    {
        [XmlElement("ps")]
        public PatternDRxDDCSet[] PatternsSP
        {
            get;
            set;
        }

        [XmlElement("lmdt")]
        public string LastModificationTime
        {
            get;
            set;
        }

        [XmlElement("pi")]
        public string ProfileId
        {
            get;
            set;
        }

        [XmlElement("as")]
        public string AgentServer
        {
            get;
            set;
        }

        [XmlElement("fp")]
        public string FilePath
        {
            get;
            set;
        }

        [XmlElement("fn")]
        public string FileName
        {
            get;
            set;
        }

        [XmlElement("fni")]
        public string FileNameId
        {
            get;
            set;
        }

        [XmlElement("fon")]
        public string FolderName
        {
            get;
            set;
        }

        [XmlElement("fop")]
        public string FolderPath
        {
            get;
            set;
        }

        [XmlElement("obt")]
        public string ObjectType
        {
            get;
            set;
        }

        [XmlElement("em")]
        public string ErrorMessage
        {
            get;
            set;
        }

        [XmlElement("et")]
        public string ErrorTime
        {
            get;
            set;
        }

        [XmlElement("ct")]
        public string LastClassifyTime
        {
            get;
            set;
        }
        [XmlElement("cri")]
        public string Criticality
        {
            get;
            set;
        }

        [XmlElement("sn")]
        public string ServerName
        {
            get;
            set;
        }

        [XmlElement("dao")]
        public string DataOwner
        {
            get;
            set;
        }

        [XmlElement("pnl")]
        public string PatternNameList
        {
            get;
            set;
        }

        [XmlElement("tnl")]
        public string TemplateList
        {
            get;
            set;
        }

        /// <summary>
        /// RLT, MVT and COUNT are ints, so an element with non-numeric text fails deserialization.
        /// ProfileId here is a string, while PatternCollection and FailedDataTable hold it as an
        /// int.
        /// </summary>
        [XmlElement("rlt")]
        public int RLT
        {
            get;
            set;
        }

        [XmlElement("mvt")]
        public int MVT
        {
            get;
            set;
        }

        [XmlElement("count")]
        public int COUNT
        {
            get;
            set;
        }

        [XmlElement("ftag")]
        public string FULLTAG
        {
            get;
            set;
        }
    }

    [XmlRoot("ps")]
    public class PatternDRxDDCSet
    {
        [XmlElement("p")]
        public PatternDRxDDC[] PatternsSP
        {
            get;
            set;
        }
    }

    [XmlRoot("p")]
    public class PatternDRxDDC
    {
        [XmlElement("n")]
        public string Name
        {
            get;
            set;
        }

        [XmlElement("rl")]
        public int RiskLevel
        {
            get;
            set;
        }

        [XmlElement("c")]
        public int Count
        {
            get;
            set;
        }

        [XmlElement("cn")]
        public string Confidence
        {
            get;
            set;
        }

        [XmlElement("mv")]
        public int Monetary
        {
            get;
            set;
        }

        /// <summary>
        /// Filled only from XML written with bForDB true. Otherwise the t element is absent and
        /// this stays null after deserialization.
        /// </summary>
        [XmlElement("t")]
        public string TemplateNames
        {
            get;
            set;
        }        

    }


    #endregion

    #region Old structure
    /// <summary>
    /// Older per-file form under root pfhjs. Its PatternDDC items have no Monetary or TemplateNames
    /// elements, so those values are not carried in this form.
    /// </summary>
    [Serializable]
    [XmlRoot("pfhjs")]
    public class PatternCollection
    {

        [XmlElement("p")]
        public PatternDDC[] Patterns
        {
            get;
            set;
        }

        [XmlElement("pr")]
        public int ProfileId
        {
            get;
            set;
        }

        [XmlElement("fp")]
        public string FilePath
        {
            get;
            set;
        }

        [XmlElement("srvk")]
        public string ServerName
        {
            get;
            set;
        }
    }

    public class PatternDDC
    {
        [XmlElement("n")]
        public string Name
        {
            get;
            set;
        }

        [XmlElement("rl")]
        public int RiskLevel
        {
            get;
            set;
        }

        [XmlElement("c")]
        public int Count
        {
            get;
            set;
        }

        [XmlElement("cn")]
        public string Confidence
        {
            get;
            set;
        }
    }


    /// <summary>
    /// Without XmlRoot, serializing this type alone uses the class name PatternDDCCRM as the root.
    /// CPSSet is written as repeated CPS elements, each holding repeated TNAME strings.
    /// </summary>
    [Serializable]
    public class PatternDDCCRM
    {
        [XmlElement("CPS")]
        public CPS[] CPSSet
        {
            get;
            set;
        }

        [XmlElement("RLT")]
        public int RLT
        {
            get;
            set;
        }

        [XmlElement("MVT")]
        public int MVT
        {
            get;
            set;
        }

        [XmlElement("COUNT")]
        public int COUNT
        {
            get;
            set;
        }
    }

    [Serializable]
    public class CPS
    {
        [XmlElement("TNAME")]
        public string[] TNAME
        {
            get;
            set;
        }
    }

    #endregion Old structure
    /// <summary>
    /// Used as the dictionary value in GetSerializeString, where count is written as c and
    /// TemplateNames only in the database form. Reading it from a dictionary returns a copy, so a
    /// changed field must be stored back to take effect.
    /// </summary>
    public struct PatternElement
    {
        public int RiskLevel;
        public int count;
        public string Confidence;
        public int Monetary;
        public string TemplateNames;
    }
}
