/*
 * GetSensitiveInfo walks every pattern of every tag of every template in the constructor's profile
 * and counts each pattern's matches in the text through CountMatches. It gathers one
 * PatternElement per pattern name, plus running totals of monetary value, risk and hits. From
 * these it builds the compliance string itself and hands the dictionary to Tagging for the two
 * serialised tags. Only the profile is kept between calls, and Dispose clears it, so no call may
 * follow Dispose.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using DDCDropBox;

namespace DDEngine
{
    /// <summary>
    /// Finds in a text the sensitive data that a profile's templates describe. One instance may
    /// serve several threads at once: it keeps no state between calls.
    /// </summary>
    public class DataDiscovery : IDisposable
    {
        private XMLManager.Profile m_Profile;

        public DataDiscovery(XMLManager.Profile profile)
        {
            m_Profile = profile;
        }

        /// <summary>
        /// Counts the hits of every pattern of every template. Returns the pattern tag
        /// "&lt;ps&gt;&lt;p&gt;&lt;n&gt;..." (empty when nothing is found); checksumList gets the
        /// compliance string "&lt;crm&gt;&lt;cps&gt;&lt;t&gt;template&lt;/t&gt;...&lt;/cps&gt;&lt;mvt&gt;
        /// &lt;/mvt&gt;&lt;rlt&gt;&lt;/rlt&gt;&lt;count&gt;&lt;/count&gt;&lt;/crm&gt;" and countList the
        /// pattern tag with each pattern's templates. A pattern that can't be evaluated sets err.
        /// </summary>
        public string GetSensitiveInfo(string content, ref ErrorDetail err, ref string checksumList, ref string countList)
        {
            Dictionary<string, PatternElement> found = new Dictionary<string, PatternElement>();
            List<string> templatesFound = new List<string>();
            long monetaryTotal = 0, riskTotal = 0, countTotal = 0;
            checksumList = string.Empty;
            countList = string.Empty;

            foreach (XMLManager.Template template in m_Profile.Templates.TemplateList)
            {
                foreach (XMLManager.Tag tag in template.Tags.TagList)
                {
                    foreach (XMLManager.Pattern pattern in tag.Patterns.PatternList)
                    {
                        int hits;
                        try
                        {
                            // A pattern that throws, such as an invalid regular expression, marks
                            // err failed and is skipped. A later failure overwrites the message,
                            // so only the last one is kept.
                            hits = CountMatches(content, pattern);
                        }
                        catch (Exception ex)
                        {
                            err.bIsSuccess = false;
                            err.strErrorMessage = "Pattern " + pattern.Name + ": " + ex.Message;
                            continue;
                        }
                        if (hits == 0)
                            continue;
                        if (!templatesFound.Contains(template.Name))
                            templatesFound.Add(template.Name);
                        // A pattern name already found under an earlier template only gains this
                        // template's name, and its count and the totals keep the hits of the first
                        // match. With pattern SSN matching 3 times in templates A and B, count
                        // stays 3, TemplateNames becomes "A;B" and countTotal rises by 3 once.
                        if (found.ContainsKey(pattern.Name))
                        {
                            PatternElement seen = found[pattern.Name];
                            // Wrapping both sides in semicolons matches whole names, so template
                            // "Fin" is not taken as present in "HR;Finance".
                            if (!(";" + seen.TemplateNames + ";").Contains(";" + template.Name + ";"))
                                seen.TemplateNames += ";" + template.Name;
                            found[pattern.Name] = seen;
                            continue;
                        }
                        found.Add(pattern.Name, new PatternElement
                        {
                            RiskLevel = pattern.RiskLevel,
                            count = hits,
                            Confidence = pattern.Confidence,
                            Monetary = pattern.MonetaryValue,
                            TemplateNames = template.Name
                        });
                        // Casting to long before multiplying keeps the value-times-hits products
                        // in long arithmetic; a monetary value of 500 with 4 hits adds 2000.
                        monetaryTotal += (long)pattern.MonetaryValue * hits;
                        riskTotal += (long)pattern.RiskLevel * hits;
                        countTotal += hits;
                    }
                }
            }

            // With no hits, checksumList and countList stay empty, as cleared above.
            if (found.Count == 0)
                return string.Empty;

            string templates = string.Empty;
            // Templates appear in the order in which they first matched.
            foreach (string name in templatesFound)
                templates += "<t>" + name + "</t>";
            checksumList = "<crm><cps>" + templates + "</cps><mvt>" + monetaryTotal + "</mvt><rlt>" + riskTotal
                + "</rlt><count>" + countTotal + "</count></crm>";
            using (Tagging tagging = new Tagging())
            {
                countList = tagging.GetSerializeString(found, true);
                return tagging.GetSerializeString(found, false);
            }
        }

        private static int CountMatches(string content, XMLManager.Pattern pattern)
        {
            // STRING and CASESENSITIVESTRING are escaped, so a value like "a.b" matches only that
            // literal text, with and without case folding. REGULAREXP uses the value as written.
            // Counts are of non-overlapping matches.
            switch (pattern.Type)
            {
                case Macro.STRING:
                    return Regex.Matches(content, Regex.Escape(pattern.Value), RegexOptions.IgnoreCase).Count;
                case Macro.CASESENSITIVESTRING:
                    return Regex.Matches(content, Regex.Escape(pattern.Value)).Count;
                case Macro.REGULAREXP:
                    return Regex.Matches(content, pattern.Value).Count;
                default:
                    throw new ArgumentException("unknown pattern type '" + pattern.Type + "'");
            }
        }

        public void Dispose()
        {
            m_Profile = null;
        }
    }
}
