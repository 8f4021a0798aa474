/*
 * Pairs a name with a list of country strings; the list is null until assigned.
 */
using System;
using System.Collections.Generic;
using System.Web;

namespace Fab2ApprovalSystem.Models
{
    public class TestModel
    {
        public string Name { get; set; }
        public List<String> Countries { get; set; }
    }
}
