/*
 * Recognizes text in a bitmap with the Windows OCR engine and returns each single-word line as a
 * Plate of its text, box centre and box height, or an empty list on any failure.
 */
using Navigator.Core;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;

namespace Navigator;

sealed class NameReader {
	OcrEngine? engine;

	public async Task<List<Plate>> ReadAsync(SoftwareBitmap bitmap) {
		// The bitmap is disposed here on every path, so callers hand over ownership.
		using (bitmap) {
			try {
				engine ??= OcrEngine.TryCreateFromUserProfileLanguages();
				if (engine is null || bitmap.PixelWidth > OcrEngine.MaxImageDimension || bitmap.PixelHeight > OcrEngine.MaxImageDimension) return [];
				var result = await engine.RecognizeAsync(bitmap);
				List<Plate> plates = [];
				foreach (var line in result.Lines) {
					if (line.Words.Count != 1) continue;
					var r = line.Words[0].BoundingRect;
					plates.Add(new(line.Text, r.Left + r.Width / 2, r.Top + r.Height / 2, r.Height));
				}
				return plates;
			} catch {
				return [];
			}
		}
	}
}
