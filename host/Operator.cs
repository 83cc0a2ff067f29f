using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using UnityStandIn;

/// <summary>
/// The operator's console: type, click, key, wait, show, call and quit, one command a line.
/// </summary>
public static class Operator
{
    public const string Help = "commands: type <object> <text> | click <object> | key <KeyCode> | wait <seconds> | show [<object>] | call <object|Type> <Method> [args] | quit";

    /// <summary>Runs one command; false once the operator quits.</summary>
    public static bool Run(string line)
    {
        var words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
            return true;
        try
        {
            switch (words[0])
            {
                case "quit":
                    return false;
                case "wait":
                    Engine.RunFor(float.Parse(words[1], CultureInfo.InvariantCulture));
                    break;
                case "key":
                    Engine.PressKey(Enum.Parse<KeyCode>(words[1], true));
                    Engine.RunFor(0.05f);
                    break;
                case "type":
                    Type(Find(words[1]), words.Length > 2 ? words[2].Replace("\\n", "\n") : "");
                    break;
                case "click":
                    Click(Find(words[1]));
                    break;
                case "show":
                    Show(words.Length > 1 ? Find(words[1]) : null);
                    break;
                case "call":
                    Call(words[1], words.Length > 2 ? words[2] : "");
                    break;
                default:
                    Console.Out.WriteLine(Help);
                    break;
            }
        }
        catch (Exception e)
        {
            Console.Out.WriteLine($"{words[0]}: {(e is TargetInvocationException t ? t.InnerException : e).Message}");
        }
        return true;
    }

    /// <summary>The active object of that name.</summary>
    static GameObject Find(string name) => TryFind(name) ?? throw new ArgumentException($"no active object named {name}");

    static GameObject TryFind(string name) => All(Engine.Roots).FirstOrDefault(g => g.name == name);

    /// <summary>The objects under these, depth first; inactive ones too if asked, as a UnityEvent reaches them.</summary>
    public static IEnumerable<GameObject> All(IEnumerable<GameObject> objects, bool inactive = false) =>
        objects.Where(g => inactive || g.activeSelf).SelectMany(g => new[] { g }.Concat(All(Engine.Children(g), inactive)));

    static void Type(GameObject target, string text)
    {
        var tmp = target.GetComponent<TMP_InputField>();
        var field = target.GetComponent<InputField>();
        if (tmp == null && field == null)
            throw new ArgumentException($"{target.name} is not an input field");
        target.GetComponent<Selectable>().Select();
        if (tmp != null)
        {
            tmp.text = text;
            tmp.onEndEdit.Invoke(tmp.text);
        }
        else
        {
            field.text = text;
            field.onEndEdit.Invoke(field.text);
        }
        Engine.RunFrame();
    }

    static void Click(GameObject target)
    {
        var selectable = target.GetComponent<Selectable>() ?? throw new ArgumentException($"{target.name} is not a button or toggle");
        if (!selectable.IsInteractable())
            throw new ArgumentException($"{target.name} is not interactable");
        selectable.Select();
        if (selectable is Toggle toggle)
            toggle.isOn = !toggle.isOn;
        else
            ((Button)selectable).onClick.Invoke();
        Engine.RunFrame();
    }

    /// <summary>Prints the active objects under the target with their texts and states.</summary>
    static void Show(GameObject target)
    {
        void Print(GameObject go, int depth)
        {
            var states = Engine.Components(go).Select(Describe).Where(s => s != null);
            var selected = UnityEngine.EventSystems.EventSystem.current?.currentSelectedGameObject == go ? "  (selected)" : "";
            Console.Out.WriteLine(new string(' ', depth * 2) + go.name + string.Concat(states.Select(s => "  " + s)) + selected);
            foreach (var child in Engine.Children(go).Where(c => c.activeSelf))
                Print(child, depth + 1);
        }
        foreach (var go in target != null ? new[] { target } : Engine.Roots.Where(g => g.activeSelf))
            Print(go, 0);
    }

    static string Describe(Component c)
    {
        string Text(string s) => JsonConvert.ToString(s.Length > 300 ? "..." + s.Substring(s.Length - 300) : s);
        var state = c switch
        {
            Text t => Text(t.text),
            TMP_Text t => Text(t.text),
            InputField f => $"[input {Text(f.text)}]",
            TMP_InputField f => $"[input {Text(f.text)}]",
            Toggle t => t.isOn ? "[x]" : "[ ]",
            Button _ => "[button]",
            Image i => i.fillAmount < 1 ? $"[fill {i.fillAmount:0.00}]" : i.sprite ? "[image]" : null,
            _ => null,
        };
        if (c is Selectable s && !s.interactable)
            state += " (disabled)";
        return state;
    }

    /// <summary>Calls a public method of a component on the named object, or a static method of the named type.</summary>
    static void Call(string targetName, string rest)
    {
        var parts = rest.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        var args = Arguments(parts.Length > 1 ? parts[1] : "");
        var candidates = new List<(object target, MethodInfo method)>();
        var type = typeof(Config).Assembly.GetType(targetName);
        var holder = All(Engine.Roots, true).FirstOrDefault(g => g.name == targetName)
            ?? (type == null ? Find(targetName) : All(Engine.Roots, true).FirstOrDefault(g => Engine.Components(g).Any(type.IsInstanceOfType)));
        if (holder != null)
            candidates.AddRange(Engine.Components(holder).SelectMany(c => c.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static).Select(m => ((object)c, m))));
        else
            candidates.AddRange(type.GetMethods(BindingFlags.Public | BindingFlags.Static).Select(m => ((object)null, m)));
        foreach (var (target, method) in candidates.Where(c => c.method.Name == parts[0]))
        {
            var values = Bind(method, args);
            if (values != null)
            {
                Finish(method.Name, target as MonoBehaviour, method.Invoke(method.IsStatic ? null : target, values), method.ReturnType);
                return;
            }
        }
        throw new ArgumentException($"no method {parts[0]} on {targetName} taking {args.Count} argument(s)");
    }

    static void Finish(string name, MonoBehaviour owner, object result, Type returnType)
    {
        switch (result)
        {
            case IEnumerator routine:
                if (owner == null || !owner.gameObject.activeInHierarchy)
                    owner = UnityEngine.Object.FindObjectOfType<ConsoleRunner>();
                owner.StartCoroutine(Finished(name, routine));
                break;
            case Task task:
                while (!task.IsCompleted)
                    Engine.RunFor(0.05f);
                if (task.IsFaulted)
                    throw task.Exception.GetBaseException();
                Console.Out.WriteLine(returnType.IsGenericType ? $"{name} returned {Format(returnType.GetProperty("Result").GetValue(task))}" : $"{name} done");
                break;
            default:
                Console.Out.WriteLine(returnType == typeof(void) ? $"{name} done" : $"{name} returned {Format(result)}");
                break;
        }
    }

    static IEnumerator Finished(string name, IEnumerator routine)
    {
        yield return routine;
        Console.Out.WriteLine($"{name} finished");
    }

    /// <summary>Splits arguments at spaces, keeping JSON objects, arrays and quoted strings whole.</summary>
    static List<string> Arguments(string text)
    {
        var args = new List<string>();
        var current = new StringBuilder();
        int depth = 0;
        bool quoted = false;
        foreach (var ch in text)
        {
            if (ch == '"' && (current.Length == 0 || depth > 0 || quoted))
                quoted = !quoted;
            else if (!quoted && (ch == '{' || ch == '['))
                depth++;
            else if (!quoted && (ch == '}' || ch == ']'))
                depth--;
            if (ch == ' ' && depth == 0 && !quoted)
            {
                if (current.Length > 0)
                    args.Add(current.ToString());
                current.Clear();
            }
            else if (!(ch == '"' && depth == 0))
                current.Append(ch);
        }
        if (current.Length > 0 || quoted)
            args.Add(current.ToString());
        return args;
    }

    /// <summary>Matches the arguments to the parameters; delegates print what they are given.</summary>
    static object[] Bind(MethodInfo method, List<string> args)
    {
        var parameters = method.GetParameters();
        var values = new object[parameters.Length];
        int next = 0;
        for (var i = 0; i < parameters.Length; i++)
        {
            var type = parameters[i].ParameterType;
            if (typeof(Delegate).IsAssignableFrom(type))
                values[i] = Printer(type, $"{method.Name}:{parameters[i].Name}");
            else if (next < args.Count)
            {
                try { values[i] = Convert(args[next++], type); }
                catch (Exception) { return null; }
            }
            else if (parameters[i].HasDefaultValue)
                values[i] = parameters[i].DefaultValue;
            else
                return null;
        }
        return next == args.Count ? values : null;
    }

    static object Convert(string arg, Type type)
    {
        if (type == typeof(string))
            return arg;
        if (type.IsEnum)
            return Enum.Parse(type, arg, true);
        if (type == typeof(GameObject))
            return Find(arg);
        if (typeof(Component).IsAssignableFrom(type))
            return Engine.Components(Find(arg)).First(type.IsInstanceOfType);
        if (type.IsPrimitive)
            return System.Convert.ChangeType(arg, type, CultureInfo.InvariantCulture);
        var value = JsonConvert.DeserializeObject(arg, type);
        foreach (var field in type.GetFields().Where(f => typeof(Delegate).IsAssignableFrom(f.FieldType) && f.GetValue(value) == null))
            field.SetValue(value, Printer(field.FieldType, field.Name));
        return value;
    }

    static Delegate Printer(Type delegateType, string label)
    {
        var parameters = delegateType.GetMethod("Invoke").GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
        var print = typeof(Operator).GetMethod(nameof(PrintGiven), BindingFlags.NonPublic | BindingFlags.Static);
        var body = Expression.Call(print, Expression.Constant(label), Expression.NewArrayInit(typeof(object), parameters.Select(p => Expression.Convert(p, typeof(object)))));
        return Expression.Lambda(delegateType, body, parameters).Compile();
    }

    static void PrintGiven(string label, object[] values) => Console.Out.WriteLine($"{label} gave {string.Join(", ", values.Select(Format))}");

    static string Format(object value)
    {
        switch (value)
        {
            case null:
                return "null";
            case string s:
                return JsonConvert.ToString(s);
            case UnityWebRequest r:
                return $"{r.responseCode} {r.result} {r.error} {r.downloadHandler?.text}".TrimEnd();
        }
        try
        {
            return JsonConvert.SerializeObject(value, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore });
        }
        catch (Exception)
        {
            return value.ToString();
        }
    }
}
