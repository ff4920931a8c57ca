/*
 * Delete-person message whose text is the person key followed by a single '|' separator, typed as
 * function DeletePerson.
 */
using PrilaRio.DNAFusion;

namespace Jalvaro.Integration
{
    public class SchDeletePerson : SchBaseMessage
    {
        public override SchFunctionTypes FunctionType => SchFunctionTypes.DeletePerson;

        public override string ToString()
        {
            return PersonKey + '|';
        }
    }
}
