using System;

namespace Aldator.Streaming.RulesEngine.Common.DataModel
{
    /// <summary>
    /// An operand is either a property reference or a literal, told apart only by Type.
    /// </summary>
    public class DslOperand : IEquatable<DslOperand>
    {
        /// <summary>
        /// For Properties it is the name of the property.
        /// For Literals its the literal value
        /// </summary>
        public string PropertyName { get; set; }

        /// <summary>
        /// If this is a literal "LiveValue"
        /// </summary>

        public string LiteralValue { get; set; }

        /// <summary>
        /// The Type of this Operand. (boolean, string, number)
        /// </summary>

        public DslSupportedType Type { get; set; }
        
        /// <summary>
        /// Compare two operands
        /// </summary>
        /// <param name="other"></param>
        /// <returns>true if they are the same, false otherwise</returns>
        public bool Equals(DslOperand other)
        {
            // Names and literals compare case-insensitively, so "Temp" equals "temp"; a null other
            // throws rather than returning false.
            return (string.Compare(other.LiteralValue,this.LiteralValue,true)==0 && 
                string.Compare(other.PropertyName,this.PropertyName,true)==0 && 
                other.Type==this.Type);
        }

        /// <summary>
        /// Returns true if the operant is a literal, false otherwise
        /// </summary>
        /// <returns></returns>
        public bool IsLiteral()
        {
            // Types outside both lists, if any, make both IsLiteral and IsProperty false.
            return Type==DslSupportedType.BooleanLiteral || Type==DslSupportedType.NumberLiteral || Type==DslSupportedType.StringLiteral;
        }

        /// <summary>
        /// Returns true if the operant is a property, false otherwise
        /// </summary>
        /// <returns></returns>
        public bool IsProperty()
        {
            // DateProperty has no literal counterpart among the literal types, so dates can only
            // come from properties.
            return Type==DslSupportedType.BooleanProperty || Type==DslSupportedType.NumberProperty || Type==DslSupportedType.StringProperty || Type==DslSupportedType.DateProperty;
        }
    }
}
