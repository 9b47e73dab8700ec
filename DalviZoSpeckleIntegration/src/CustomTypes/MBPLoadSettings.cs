/*
 * Speckle-serializable container of four lists of string-keyed dictionaries for load settings and
 * combinations; each list starts empty rather than null, so callers can append without a null
 * check.
 */
using System.Collections.Generic;
using Speckle.Sdk.Models;

namespace DalviZo.SpeckleIntegration.CustomTypes
{
    public class MBPLoadSettings : Base
    {
        public List<Dictionary<string, object>> jpnSettings { get; set; } = new();
        public List<Dictionary<string, object>> intSettings { get; set; } = new();
        public List<Dictionary<string, object>> snowSettings { get; set; } = new();
        public List<Dictionary<string, object>> combinations { get; set; } = new();

        public MBPLoadSettings() { }
    }
}
