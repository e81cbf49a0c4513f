/*
 * Prints a titled block for each data set in a result sequence, numbering the results from 1. Each
 * attribute is printed on one line with its tag as hexadecimal group and element, its description
 * and its value.
 */
using System;
using System.Collections.Generic;


namespace TestClient2
{
    public static class Utils
    {
        public static void Dump(string methodName, IEnumerable<WelroVo.DicomDataSet> results)
        {
            Console.WriteLine($"============={methodName}=============");
            int i = 1;
            foreach (var result in results)
            {
                Console.WriteLine($"================returned result #{i}===================");
                foreach (WelroVo.DicomAttribute attr in result)
                {
                    // Pixel data is printed without its value, which keeps bulk image bytes off
                    // the console. X4 prints four hex digits, so group 16 shows as 0010.
                    if (attr.KeywordCode == WelroVo.Enums.Keyword.PixelData)
                        Console.WriteLine($"({attr.Group:X4}, {attr.Element:X4}) : {attr.Description}");
                    else
                        Console.WriteLine($"({attr.Group:X4}, {attr.Element:X4}) : {attr.Description} : {attr.Value}");
                }
                i++;                
            }

            Console.WriteLine("================End of "  + methodName + "==================");
        }
    }
}
