/*
 * Names a string-keyed bag of BXCustomType values; all of its behavior comes from the params bag
 * base class.
 */
using System.Web;
using System.Web.UI.WebControls;

using Nordenex;
using Nordenex.Components;
using Nordenex.DataTypes;
using Nordenex.Modules;
using Nordenex.Services;
using Nordenex.UI;

namespace Nordenex
{
    public class BXCustomTypeDictionary : BXParamsBag<BXCustomType>
    {
        public BXCustomTypeDictionary()
            : base()
        {
        }
    }
}
