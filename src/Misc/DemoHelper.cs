/*
 * Keeps one shared instance whose public list starts with a single demo TestModel holding a name
 * and two countries, and offers a static method that returns a five-country list.
 */
using System.Collections.Generic;
using System.Web;
using Fab2ApprovalSystem.Models;


namespace Fab2ApprovalSystem.Misc
{
    public class DemoHelper
    {
        public List<TestModel> ListOfModels = new List<TestModel>();
        /// <summary>
        /// Built once when the class is first used, so every caller of Instance gets the same list
        /// and sees changes made by any other caller.
        /// </summary>
        private static DemoHelper m_dHelper = new DemoHelper();


        private DemoHelper()
        {
            TestModel t = new TestModel();
            t.Name = "Demo User";
            t.Countries = new List<string>();
            t.Countries.Add("England");
            t.Countries.Add("Belguim");
            ListOfModels.Add(t);                                                                                                                           
        }

        public static DemoHelper Instance
        {
            get { return m_dHelper; }
        }
        /// <summary>
        /// Builds a fresh list on each call, so a caller may change its copy without affecting
        /// other callers.
        /// </summary>
        public static List<string> GetCountries()
        {
            return new List<string>() { "USA", "England", "Belguim", "France", "Italy" };
        }
    }
}
