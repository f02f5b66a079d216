/*
 * Holds a parameter's raw text together with the value its dynamic expression evaluated to.
 */
using Nordenex.Components;


namespace Nordenex.UI
{
    public class BXParamDynamicExp
    {
        private string textValue;
        public string TextValue
        {
            get { return textValue; }
        }

        private string result;
        public string Result
        {
            get { return result; }
        }

        public BXParamDynamicExp()
        {
        }

        public BXParamDynamicExp(string value, string prefixText, string expressionText, BXDynamicExpressionCalculator calculator)
        {
            textValue = value;
            // Any failure of the calculator, including a null calculator, is swallowed, and a
            // missing result becomes an empty string, so Result is never null after this
            // constructor; the parameterless constructor leaves both values null.
            try
            {
                calculator.CalculateExpression(prefixText, expressionText, out result);
            }
            catch
            {
            }
            if (result == null) result = "";
        }
    }
}
