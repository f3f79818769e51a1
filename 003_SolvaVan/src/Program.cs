/*
 * Console entry point: prints a greeting, then requests reviews and issues from the shared Api
 * with DummyUIBridge.
 */
using System;
using TalsaTia;
using TalsaTia.APIClient;

namespace SolvaVan
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("Hello World!");
            Api.Instance.GetReviews(DummyUIBridge.Instance);
            Api.Instance.GetIssues(DummyUIBridge.Instance);
        }
    }
}
