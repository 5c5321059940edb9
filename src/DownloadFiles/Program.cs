/*
 * Reads URLs from the file named by the first argument, skipping blank lines, and downloads each
 * one into images/<second argument>/, naming it after the text after the URL's last slash. Main
 * sets the static folder before blocking on the download loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace DownloadFiles
{
    class Program
    {
		static string folder;
        static void Main(string[] args)
        {
			var urls = new List<string>(2400);

			var path = args[0];
			folder = args[1];
			
			using (var stream = new FileStream(path, FileMode.Open))
			{
				var reader = new StreamReader(stream);
				string line;
				while ((line = reader.ReadLine()) != null)
					if (!string.IsNullOrWhiteSpace(line)) urls.Add(line);
			}

			DownloadImages(urls).Wait();
        }
		static async Task DownloadImages(List<string> urls)
		{
			if(!Directory.Exists("images/" + folder))
				Directory.CreateDirectory("images/" + folder);
			// For a URL ending a/b/c.jpg the name is c.jpg; a URL with no '/' keeps its whole
			// text, since LastIndexOf returns -1.
			var names = urls.Select(x => x.Substring(x.LastIndexOf('/') + 1)).ToArray();
			for (int i = 0; i < urls.Count; i++)
			{
				// Awaiting inside the loop downloads one file at a time, in list order.
				await DownloadImage(urls[i], names[i]);
			}
		}

		static int counter = 1;
		static async Task DownloadImage(string url, string name)
		{
			using (var client = new WebClient())
			{
				// The shared counter numbers downloads from 1 in start order.
				Console.WriteLine("downloading {0} {1}", counter++, url);
				await client.DownloadFileTaskAsync(url, "images/" + folder + "/" + name);
			}
		}
    }
}
