// Stand-in for the SickDev command system's Command: a named method that a console line can run, its arguments given as text.
using System;
using System.Globalization;
using System.Reflection;

namespace SickDev.CommandSystem
{
    public class Command
    {
        private readonly Delegate method;
        private readonly ParameterInfo[] parameters;

        public Command(Delegate method)
        {
            this.method = method ?? throw new ArgumentNullException(nameof(method));
            parameters = method.Method.GetParameters();
            alias = method.Method.Name;
        }

        /// <summary>The name the command is called by; the method's name unless set.</summary>
        public string alias { get; set; }

        /// <summary>
        /// Runs the method with the given arguments, each converted from text to its parameter's
        /// type; missing trailing arguments take the parameters' default values.
        /// </summary>
        public object Execute(params string[] args)
        {
            args ??= Array.Empty<string>();
            if (args.Length > parameters.Length)
            {
                throw new ArgumentException($"Command '{alias}' takes at most {parameters.Length} arguments, {args.Length} given.");
            }

            object[] values = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                if (i < args.Length)
                {
                    values[i] = Convert(args[i], parameters[i].ParameterType);
                }
                else if (parameters[i].HasDefaultValue)
                {
                    values[i] = parameters[i].DefaultValue;
                }
                else
                {
                    throw new ArgumentException($"Command '{alias}' needs a value for '{parameters[i].Name}'.");
                }
            }

            try
            {
                return method.DynamicInvoke(values);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                throw e.InnerException;
            }
        }

        private object Convert(string text, Type type)
        {
            Type target = Nullable.GetUnderlyingType(type) ?? type;
            if (target == typeof(string))
            {
                return text;
            }
            try
            {
                if (target.IsEnum)
                {
                    return Enum.Parse(target, text, true);
                }
                return System.Convert.ChangeType(text, target, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException || e is ArgumentException)
            {
                throw new ArgumentException($"Command '{alias}': '{text}' is not a valid {target.Name}.", e);
            }
        }
    }
}
