/*
 * Contract for evaluating logic against a globals script, returning string results directly or by
 * callback; one overload adds an empty-exclusion flag and delimiter.
 */
using System.Collections.Generic;
using System;

using Survey.Helper;
 
 
 

namespace Survey.TransitionLogic
{
    public interface IJavascriptEngine
    {
        List<string> Evaluate(string globals, string logic);
        void EvaluateCallback(string globals, string logic, Action<List<string>> results);
        void EvaluateCallback(string globals, string logic, Action<List<string>> results, bool excludeEmpty, char delimeter);
    }
}
