using UnityEngine;
using System.Linq;

public class PrefixPyramidLogger : MonoBehaviour
{
    // Start is called before the first frame update
    void Start()
    {
        string input = "WhyDidIDecideToLearnC++?";
        string output = string.Empty;
        for(int i = 0; i < input.Length; i++)
        {
            // Leading spaces shrink by one per row, so each row's middle letter lands in the same
            // column, giving a centred pyramid.
            output += new string(' ', input.Length - i);
            output = output + input.Substring(0, i + 1);
            if(i != 0){
                // Row i mirrors the first i letters after the prefix. For example, row 2 reads
                // "Why" then "hW".
                output += string.Join(string.Empty, input.Substring(0, i).Reverse().ToArray());
            }
            output += "\n";
        }
        Debug.Log(output);
    }

    // Update is called once per frame
    void Update()
    {
        
    }
}
