using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Simple;
using Simple.FileFunctions;
using Simple.ImageEdit;
using Simple.OCREdit;
using Simple.Settings;

namespace Simple.OCRLlm
{
	public static class LlmFieldExtractor
	{
		private static readonly JsonSerializerOptions ExtractionJsonOptions = new JsonSerializerOptions
		{
			PropertyNameCaseInsensitive = true
		};

		private static readonly Dictionary<string, string> _promptCache = new Dictionary<string, string>();

		//One client serves every document: a new client per call would leave its sockets open across a batch.
		private static readonly System.Net.Http.HttpClient _httpClient = new System.Net.Http.HttpClient
		{
			Timeout = System.TimeSpan.FromMinutes(10)
		};

		private const string FieldsSchemaInstruction =
			"Return ONLY valid JSON in this exact shape, with no markdown or code fences: " +
			"{\"fields\": [{\"fieldName\": \"<name>\", \"value\": \"<value>\"}]}";

		private const string TablesSchemaInstructionSuffix =
			" Return them as a \"tables\" array in the same JSON object, each entry shaped " +
			"{\"rows\": [[\"cell\", \"cell\"], [\"cell\", \"cell\"]]} (an array of rows, each row an array of cell " +
			"strings, in reading order, including the header row).";

		private const string GenericTablesInstruction =
			"This document may contain tables. Extract any tables you find. Return them as a \"tables\" array in the " +
			"same JSON object, each entry shaped {\"rows\": [[\"cell\", \"cell\"], [\"cell\", \"cell\"]]} (an array of " +
			"rows, each row an array of cell strings, in reading order, including the header row). If there are no " +
			"tables, return an empty \"tables\" array.";

		private const string TableColDelimiter = "|";
		private const string TableRowDelimiter = "~";

		public static void ClearPromptCache()
		{
			_promptCache.Clear();
		}

		public static async Task<LlmExtractionOutcome> ExtractAsync(
			string source,
			string language,
			UserSettings jobSettings,
			FileClient pdfTextReader,
			Action<string> log = null,
			List<string> fieldNamesOverride = null,
			Func<string, string> awsTextFetcher = null)
		{
			log = log ?? (_ => { });

			var account = ResolveAccount(jobSettings.ConfigFile.Job.Ocr, log);
			var providerName = account.Provider;
			var apiKey = account.Key;
			var textEngine = jobSettings.ConfigFile.Job.Ocr.LlmTextEngine;
			var analysisMode = jobSettings.ConfigFile.Job.Ocr.LlmAnalysisMode;
			var rawOutput = jobSettings.ConfigFile.Job.Ocr.LlmRawOutput;
			var model = account.Model;
			if (string.IsNullOrEmpty(model))
			{
				model = WizardCollections.GetDefaultLlmModel(providerName);
			}

			//An analysis mode that sends page images cannot work against a model or endpoint that
			//accepts no image input; checking up front names the real problem and how to fix it,
			//instead of leaving it to an opaque HTTP error from the API.
			var usesImages = analysisMode == "VisionOnly" || analysisMode == "Hybrid";
			var endpointForVisionCheck = account.Endpoint;
			if (usesImages && !WizardCollections.SupportsVision(providerName, model, endpointForVisionCheck))
			{
				var reason = WizardCollections.EndpointSupportsVision(endpointForVisionCheck)
					? "model '" + model + "' does not support image input"
					: "the API at '" + endpointForVisionCheck + "' accepts no image input on any model";
				throw new InvalidOperationException(
					"OCR Analysis Mode is '" + analysisMode + "', which sends page images to the LLM, but " + reason +
					". Choose a vision-capable model and endpoint, or set Analysis Mode to 'OcrOnly'.");
			}

			var endpoint = account.Endpoint;
			if (string.IsNullOrEmpty(endpoint) && string.Equals(providerName, "Custom", System.StringComparison.Ordinal))
			{
				endpoint = "http://localhost:11434/v1/chat/completions";
			}

			//Resolve Table fields and OMR fields once. When fieldNamesOverride is supplied, narrow both
			//to whichever of this job's own Table/OMR fields that list actually contains, and strip them
			//back out of the plain-field name list so only true OCR fields are sent as regular fields.
			var requestedTableFields = GetRequestedTableFields(jobSettings, fieldNamesOverride);
			var tableFieldNamesRequested = new HashSet<string>(requestedTableFields.Select(f => f.Name), System.StringComparer.OrdinalIgnoreCase);
			var requestedOmrFields = GetRequestedOmrFields(jobSettings, fieldNamesOverride, analysisMode);
			var allOmrFieldNames = new HashSet<string>(
				jobSettings.ConfigFile.Job.Index.FieldList.Where(f => f.Type == "OMR").Select(f => f.Name),
				System.StringComparer.OrdinalIgnoreCase);
			var simpleFieldNamesOverride = fieldNamesOverride == null
				? null
				: fieldNamesOverride.Where(n =>
					!tableFieldNamesRequested.Contains(n) &&
					!(analysisMode == "OcrOnly" && allOmrFieldNames.Contains(n))).ToList();

			var hasTableField = !rawOutput && requestedTableFields.Count > 0;

			//Provider, model, page-text engine, what this specific request asks for, and what comes
			//back - the headline lines an operator most often wants when diagnosing a misbehaving job.
			Diag.Info("LLM Provider: " + providerName + ", Model: " + model + " (page text: " + DescribeTextEngine(textEngine, analysisMode) + ")");
			log("Raw Output: " + rawOutput);
			log("Analysis Mode: " + analysisMode);
			log("Has Table Field: " + hasTableField);
			if (string.Equals(providerName, "Custom", System.StringComparison.Ordinal) ||
				string.Equals(providerName, "Azure", System.StringComparison.Ordinal) ||
				string.Equals(providerName, "DeepSeek", System.StringComparison.Ordinal))
			{
				log("LLM Endpoint: " + endpoint);
			}

			var factory = BuildProviderFactory(apiKey, model, endpoint);
			var provider = factory.GetProvider(providerName);

			var pages = DocumentImageLoader.LoadPages(source);

			string pageText = null;
			var sendImages = true;
			var hasText = false;

			//Total prompt/completion tokens across every LLM request this function makes.
			int totalPromptTokens = 0;
			int totalCompletionTokens = 0;

			if (!rawOutput)
			{
				//VisionOnly never reads a text layer or runs OCR; its page text comes from a separate,
				//text-free transcription request made after extraction below.
				if (analysisMode == "VisionOnly")
				{
					sendImages = true;
					hasText = false;
				}
				else
				{
					log("Text Engine: " + textEngine);

					var textResult = await GetExtractionTextAsync(
						textEngine, source, language, provider, jobSettings,
						pdfTextReader, log, awsTextFetcher);
					pageText = textResult.text;
					totalPromptTokens += textResult.promptTokens;
					totalCompletionTokens += textResult.completionTokens;
					hasText = !string.IsNullOrWhiteSpace(pageText);

					sendImages = analysisMode != "OcrOnly";
				}
			}

			var prompt = BuildExtractionPrompt(
				jobSettings, providerName, rawOutput, requestedTableFields, requestedOmrFields, simpleFieldNamesOverride, log);

			var mode = hasText && sendImages
				? DocumentAnalysisMode.Hybrid
				: hasText
					? DocumentAnalysisMode.OcrOnly
					: DocumentAnalysisMode.VisionOnly;

			var request = new LlmRequest
			{
				Prompt = prompt,
				Images = sendImages ? pages : null,
				ExtractedText = hasText ? pageText : null,
				Mode = mode,
				RequireJson = !rawOutput
			};

			Diag.Info("LLM asked for: " + DescribeRequestedFields(simpleFieldNamesOverride, requestedTableFields, requestedOmrFields));
			//The full prompt text (including any spliced-in skill file) is often very large, so it is
			//only written at verbose level.
			Diag.Verbose("LLM prompt:" + System.Environment.NewLine + prompt);
			var response = await provider.AnalyzeAsync(request, CancellationToken.None);
			totalPromptTokens += response.PromptTokens;
			totalCompletionTokens += response.CompletionTokens;

			var outcome = new LlmExtractionOutcome
			{
				RawJson = response.JsonContent
			};

			if (rawOutput)
			{
				//Whatever the model returned, verbatim - there is no Table field to split out and no
				//field names to match.
				outcome.PageText = response.JsonContent ?? string.Empty;
			}
			else
			{
				outcome.Fields = ParseExtractionFields(response.JsonContent);
				Diag.Info("LLM returned: " + DescribeReturnedFields(outcome.Fields));
				if (hasTableField)
				{
					outcome.TableCsv = BuildTableCsv(response.JsonContent);
				}

				if (analysisMode == "VisionOnly")
				{
					//VisionOnly has no page text yet, so it comes from its own transcription request.
					var visionText = await GetLlmVisionText(provider, pages);
					outcome.PageText = visionText.text;
					totalPromptTokens += visionText.promptTokens;
					totalCompletionTokens += visionText.completionTokens;
				}
				else
				{
					outcome.PageText = pageText;
				}
			}

			outcome.PromptTokens = totalPromptTokens;
			outcome.CompletionTokens = totalCompletionTokens;
			return outcome;
		}

		/// <summary>
		/// Extra model call that translates the document's text. Returns null unless a target language
		/// is configured, the analysis mode is Hybrid or OcrOnly, and the text engine produced text.
		/// </summary>
		public static async Task<TranslationOutcome> TranslateDocumentAsync(
			string source,
			string language,
			UserSettings jobSettings,
			FileClient pdfTextReader,
			Action<string> log = null,
			Func<string, string> awsTextFetcher = null)
		{
			log = log ?? (_ => { });
			var ocr = jobSettings.ConfigFile.Job.Ocr;

			var translateTo = (ocr.LlmTranslateTo ?? string.Empty).Trim();
			if (translateTo.Length == 0)
			{
				return null;
			}

			var analysisMode = ocr.LlmAnalysisMode;
			if (analysisMode != "OcrOnly" && analysisMode != "Hybrid")
			{
				log("Translation skipped: analysis mode " + analysisMode + " sources no line geometry.");
				return null;
			}

			var account = ResolveAccount(ocr, log);
			var providerName = account.Provider;
			var model = account.Model;
			if (string.IsNullOrEmpty(model))
			{
				model = WizardCollections.GetDefaultLlmModel(providerName);
			}

			var endpoint = account.Endpoint;
			if (string.IsNullOrEmpty(endpoint) && string.Equals(providerName, "Custom", System.StringComparison.Ordinal))
			{
				endpoint = "http://localhost:11434/v1/chat/completions";
			}

			var factory = BuildProviderFactory(account.Key, model, endpoint);
			var provider = factory.GetProvider(providerName);

			var textResult = await GetExtractionTextAsync(
				ocr.LlmTextEngine, source, language, provider, jobSettings, pdfTextReader, log, awsTextFetcher, false);
			if (string.IsNullOrWhiteSpace(textResult.text))
			{
				log("Translation skipped: the text engine produced nothing to translate.");
				return null;
			}

			var pages = analysisMode == "Hybrid" ? DocumentImageLoader.LoadPages(source) : null;
			var outcome = await LlmTranslator.TranslateAsync(provider, textResult.text, translateTo, pages, log);
			if (outcome != null)
			{
				outcome.PromptTokens += textResult.promptTokens;
				outcome.CompletionTokens += textResult.completionTokens;
			}

			return outcome;
		}

		/// <summary>
		/// Picks the provider/model/endpoint/key to use for one LLM call: the job's own settings, or
		/// this computer's default AI settings when the job is set to use the global ones.
		/// </summary>
		private static LlmAccount ResolveAccount(Ocr ocr, Action<string> log)
		{
			if (!ocr.LlmUseGlobal)
			{
				return new LlmAccount
				{
					Provider = ocr.ApiClient,
					Endpoint = ocr.ApiEndpoint,
					Model = ocr.LlmModel,
					Key = ocr.ApiSecret
				};
			}

			var global = LlmDefaults.Read();
			if (!global.IsConfigured)
			{
				log("This job uses the AI settings configured for this computer, but none are configured. Set them from the Global AI Settings button on the setup wizard's first page.");
			}
			else
			{
				log("AI account: this computer's default (" + global.Provider + ").");
			}

			return new LlmAccount
			{
				Provider = global.Provider,
				Endpoint = global.Endpoint,
				Model = global.Model,
				Key = global.Key
			};
		}

		private static ILlmProviderFactory BuildProviderFactory(string apiKey, string model, string endpoint)
		{
			//Many API endpoints reject TLS 1.0/1.1, and the .NET Framework default can still negotiate
			//down to them. Add Tls12 to whatever is already enabled - never replace.
			try
			{
				ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
			}
			catch (System.NotSupportedException)
			{
				//An environment that does not support this setting keeps its own protocols rather than failing the whole job
			}

			var promptBuilder = new ClaudePromptBuilder();
			var pageChunker = new DefaultPageChunker(5);

			//gpt-5 models reject the legacy `max_tokens` field and require `max_completion_tokens`
			//instead; every other model keeps `max_tokens`.
			string maxTokensParam = model != null && model.StartsWith("gpt-5", System.StringComparison.OrdinalIgnoreCase)
				? "max_completion_tokens"
				: "max_tokens";

			var providers = new ILlmProvider[]
			{
				new ClaudeProvider(_httpClient, apiKey, model, promptBuilder, pageChunker),
				new OpenAiProvider(_httpClient, apiKey, promptBuilder, pageChunker, model,
					"https://api.openai.com/v1/chat/completions", "OpenAI",
					maxTokensParam, false, false),
				new GeminiProvider(_httpClient, apiKey, promptBuilder, pageChunker, model),
				new OpenAiProvider(_httpClient, apiKey, promptBuilder, pageChunker, model,
					endpoint, "Custom", maxTokensParam, false, false),
				new PerplexityAgentProvider(_httpClient, apiKey, promptBuilder, pageChunker, model),
				new OpenAiProvider(_httpClient, apiKey, promptBuilder, pageChunker, model,
					endpoint, "Azure", maxTokensParam, false, true),
				new OpenAiProvider(_httpClient, apiKey, promptBuilder, pageChunker, model,
					endpoint, "DeepSeek", maxTokensParam, false, false)
			};

			return new LlmProviderFactory(providers);
		}

		/// <summary>
		/// Names what the operator picked for this job's page text, in the same plain terms the
		/// setup wizard's own engine list uses.
		/// </summary>
		private static string DescribeTextEngine(string textEngine, string analysisMode)
		{
			//VisionOnly makes no page-text request at all - there is no "engine" to name.
			if (string.Equals(analysisMode, "VisionOnly", System.StringComparison.OrdinalIgnoreCase))
			{
				return "none, images only";
			}

			switch ((textEngine ?? string.Empty).Trim().ToLowerInvariant())
			{
				case "":
				case "llm":
					return "the model's own vision";
				case "simpleocr":
					return "Standard";
				case "finereader":
					return "Professional";
				case "tesseract":
					return "Tesseract";
				case "awstext":
					return "AWS Textract (Text)";
				default:
					string vendor;
					string complexity;
					return CloudOcrTarget.TryParse(textEngine, out vendor, out complexity)
						? vendor + " (" + complexity + ")"
						: textEngine;
			}
		}

		private static string DescribeRequestedFields(List<string> simpleFieldNames,
		                                              List<IndexField> tableFields,
		                                              List<IndexField> omrFields)
		{
			var names = new List<string>();
			if (simpleFieldNames != null)
			{
				names.AddRange(simpleFieldNames);
			}
			if (tableFields != null)
			{
				names.AddRange(tableFields.Select(f => f.Name + " (table)"));
			}
			if (omrFields != null)
			{
				names.AddRange(omrFields.Select(f => f.Name + " (OMR)"));
			}

			//simpleFieldNames is null only when no override list was supplied at all, meaning
			//"everything in this job's own configuration" - otherwise an empty list means this
			//request asked for nothing here.
			if (names.Count == 0)
			{
				return simpleFieldNames == null ? "every field configured for this job" : "nothing";
			}

			return string.Join(", ", names);
		}

		private static string DescribeReturnedFields(Dictionary<string, string> fields)
		{
			if (fields == null || fields.Count == 0)
			{
				return "nothing";
			}

			return string.Join(", ", fields.Select(f => f.Key + "=" + (string.IsNullOrEmpty(f.Value) ? "(empty)" : f.Value)));
		}

		private static string BuildExtractionPrompt(UserSettings jobSettings,
			string providerName,
			bool rawOutput,
			List<IndexField> requestedTableFields,
			List<IndexField> requestedOmrFields,
			List<string> fieldNamesOverride,
			Action<string> log)
		{
			var customPrompt = jobSettings.ConfigFile.Job.Ocr.LlmPrompt;
			var skillPath = jobSettings.ConfigFile.Job.Ocr.LlmSkillFilePath ?? "";

			//The assembled extraction prompt is built once per distinct configuration and reused for
			//every request after. The field name list is part of the key because each request can
			//supply its own, and each requested Table/OMR field's template is included too, since a
			//same-named field could come with a different template.
			var fieldNamesKey = fieldNamesOverride == null || fieldNamesOverride.Count == 0
				? "*"
				: string.Join(",", fieldNamesOverride);
			var tableTemplatesKey = requestedTableFields.Count == 0
				? ""
				: string.Join(";", requestedTableFields.Select(f => f.Name + "=" + f.Template).OrderBy(s => s, System.StringComparer.Ordinal));
			var omrOptionsKey = requestedOmrFields.Count == 0
				? ""
				: string.Join(";", requestedOmrFields.Select(f => f.Name).OrderBy(s => s, System.StringComparer.Ordinal));
			var cacheKey = string.Join("|", providerName, rawOutput, skillPath, fieldNamesKey, tableTemplatesKey, omrOptionsKey);
			if (_promptCache.TryGetValue(cacheKey, out var cachedPrompt))
			{
				return cachedPrompt;
			}

			if (!string.IsNullOrEmpty(skillPath) &&
				WizardCollections.ProviderSupportsSkillFile(providerName) &&
				System.IO.File.Exists(skillPath))
			{
				var skillContent = SkillFileReader.ReadSkillContent(skillPath);
				if (!string.IsNullOrWhiteSpace(skillContent))
				{
					log("LLM Skill File: " + skillPath);
					//The skill file is preamble context about the document(s); the operator's own
					//prompt still follows it.
					customPrompt = skillContent + System.Environment.NewLine + System.Environment.NewLine + customPrompt;
				}
			}

			var prompt = customPrompt;

			if (!rawOutput)
			{
				//Pins the LLM to exactly the fields this request asked for.
				var fieldNamesHint = BuildFieldNamesHint(jobSettings, fieldNamesOverride, requestedOmrFields);
				if (fieldNamesHint != null)
				{
					prompt = prompt + System.Environment.NewLine + System.Environment.NewLine + fieldNamesHint;
				}

				prompt = prompt + System.Environment.NewLine + System.Environment.NewLine + FieldsSchemaInstruction;

				var omrInstruction = BuildOmrInstruction(requestedOmrFields);
				if (omrInstruction != null)
				{
					prompt = prompt + System.Environment.NewLine + System.Environment.NewLine + omrInstruction;
				}

				if (requestedTableFields.Count > 0)
				{
					prompt = prompt + System.Environment.NewLine + System.Environment.NewLine + BuildTablesInstruction(requestedTableFields);
				}
			}

			_promptCache[cacheKey] = prompt;
			log("LLM Prompt built and cached (" + prompt.Length + " chars, key=" + fieldNamesKey + ")");
			return prompt;
		}

		/// <summary>
		/// The Table fields this request asked for - every Table field defined in this job's own
		/// Index configuration, or, if fieldNamesOverride is supplied, only the ones named in that list.
		/// </summary>
		private static List<IndexField> GetRequestedTableFields(UserSettings jobSettings, List<string> fieldNamesOverride)
		{
			var tableFields = jobSettings.ConfigFile.Job.Index.FieldList.Where(f => f.Type == "Table");
			if (fieldNamesOverride == null || fieldNamesOverride.Count == 0)
			{
				return tableFields.ToList();
			}

			var requested = new HashSet<string>(fieldNamesOverride, System.StringComparer.OrdinalIgnoreCase);
			return tableFields.Where(f => requested.Contains(f.Name)).ToList();
		}

		/// <summary>
		/// Mirrors <see cref="GetRequestedTableFields"/> for OMR (checkbox/multiple-choice) fields -
		/// every OMR field defined in this job's own Index configuration, narrowed to
		/// <paramref name="fieldNamesOverride"/> when supplied. Always empty in OcrOnly analysis mode.
		/// </summary>
		private static List<IndexField> GetRequestedOmrFields(UserSettings jobSettings, List<string> fieldNamesOverride, string analysisMode)
		{
			if (analysisMode == "OcrOnly")
			{
				return new List<IndexField>();
			}

			var omrFields = jobSettings.ConfigFile.Job.Index.FieldList.Where(f => f.Type == "OMR");
			if (fieldNamesOverride == null || fieldNamesOverride.Count == 0)
			{
				return omrFields.ToList();
			}

			var requested = new HashSet<string>(fieldNamesOverride, System.StringComparer.OrdinalIgnoreCase);
			return omrFields.Where(f => requested.Contains(f.Name)).ToList();
		}

		/// <summary>
		/// Tells the model how to answer the requested checkbox/multiple-choice fields; null when
		/// there are none.
		/// </summary>
		private static string BuildOmrInstruction(List<IndexField> requestedOmrFields)
		{
			if (requestedOmrFields.Count == 0)
			{
				return null;
			}

			var quotedNames = string.Join(", ", requestedOmrFields.Select(f => "\"" + f.Name + "\""));
			return "The following field(s) are checkbox or multiple-choice questions, not plain text fields: " + quotedNames + ". " +
				"Each field's name is the label of a question on the document. For each one, find that label, look at the checkboxes/options associated with it, " +
				"and set the field's value to the label of whichever single option is selected/checked/marked - for example, if the options under a question are " +
				"labeled A, B, C, and D and only C is checked, that field's value is \"C\", not \"true\" and not the question text itself. " +
				"If no option appears selected, or more than one does and you can't tell which is intended, return an empty string for that field.";
		}

		private static string BuildTablesInstruction(List<IndexField> requestedTableFields)
		{
			//Every Table field's own Template encodes the columns/header that identify it, so the
			//prompt can point the model at specific table(s) instead of leaving it guessing which of
			//a document's several tables is the one to pull out.
			var templateDescriptions = requestedTableFields
				.Select(f => DescribeTableTemplate(f.Template))
				.Where(d => !string.IsNullOrEmpty(d))
				.Distinct()
				.ToList();

			if (templateDescriptions.Count == 0)
			{
				return GenericTablesInstruction;
			}

			var described = string.Join("; or ", templateDescriptions);
			return "This document may contain multiple tables. Extract only the table(s) matching: " + described + ". " +
				"You do not need to include other, unrelated tables. Return them as a \"tables\" array in the same JSON object, each entry shaped " +
				"{\"rows\": [[\"cell\", \"cell\"], [\"cell\", \"cell\"]]} (an array of rows, each row an array of cell strings, in reading order, including the header row). " +
				"If none of the described tables are present, return an empty \"tables\" array.";
		}

		/// <summary>
		/// Turns a Table field's "Columns,Header" template into a plain-English clause for the LLM
		/// prompt - a bare column count when the template has no header. Alternatives separated by
		/// "|" in the template are described as alternatives too.
		/// </summary>
		private static string DescribeTableTemplate(string template)
		{
			if (string.IsNullOrWhiteSpace(template))
			{
				return null;
			}

			var descriptions = template.Split('|')
				.Select(DescribeSingleTablePattern)
				.Where(d => d != null)
				.ToList();

			return descriptions.Count == 0 ? null : string.Join(", or ", descriptions);
		}

		private static string DescribeSingleTablePattern(string pattern)
		{
			if (string.IsNullOrWhiteSpace(pattern))
			{
				return null;
			}

			var parts = pattern.Split(',');
			if (!int.TryParse(parts[0].Trim(), out var columns) || columns <= 0)
			{
				return null;
			}

			var header = parts.Length > 1 ? parts[1].Trim() : "";
			//A leading "-" is a matching marker, not part of the header text
			if (header.StartsWith("-"))
			{
				header = header.Substring(1).Trim();
			}

			if (!string.IsNullOrEmpty(header))
			{
				return $"a {columns}-column table with \"{header}\" in its header";
			}

			return $"a {columns}-column table";
		}

		/// <summary>
		/// Builds the list of field names the LLM is asked to extract: the supplied override list
		/// as-is, or else this job's own OCR fields plus the requested OMR fields. Returns null when
		/// there are no names at all.
		/// </summary>
		private static string BuildFieldNamesHint(UserSettings jobSettings, List<string> fieldNamesOverride, List<IndexField> requestedOmrFields)
		{
			List<string> fieldNames;
			if (fieldNamesOverride != null && fieldNamesOverride.Count > 0)
			{
				fieldNames = fieldNamesOverride;
			}
			else
			{
				fieldNames = jobSettings.ConfigFile.Job.Index.FieldList
					.Where(f => f.Type == "OCR" && !string.IsNullOrWhiteSpace(f.Name))
					.Select(f => f.Name)
					.Concat(requestedOmrFields.Select(f => f.Name))
					.ToList();
			}

			if (fieldNames.Count == 0)
			{
				return null;
			}

			return "Extract exactly these fields, using these exact field names: " + string.Join(", ", fieldNames) + ".";
		}

		private static Dictionary<string, string> ParseExtractionFields(string json)
		{
			var result = new Dictionary<string, string>();

			var parsed = JsonSerializer.Deserialize<ExtractionResult>(JsonCleaner.Clean(json), ExtractionJsonOptions);
			if (parsed?.Fields == null)
			{
				return result;
			}

			foreach (var field in parsed.Fields)
			{
				//The prompt already instructs the LLM to reuse the exact field name, so trimming
				//alone is enough to normalize the response.
				var name = (field.FieldName ?? "").Trim();
				if (string.IsNullOrEmpty(name))
				{
					continue;
				}

				var uniqueName = name;
				var suffix = 1;
				while (result.ContainsKey(uniqueName))
				{
					uniqueName = name + (++suffix);
				}

				result[uniqueName] = field.Value ?? "";
			}

			return result;
		}

		/// <summary>
		/// Serializes the LLM's parsed tables into the CSV-style string ("TABLE_n_width" section
		/// markers, with <see cref="TableColDelimiter"/> between cells and <see cref="TableRowDelimiter"/>
		/// after each row). Returns the literal "NO TABLE FOUND" when the LLM reported no tables.
		/// </summary>
		private static string BuildTableCsv(string json)
		{
			var parsed = JsonSerializer.Deserialize<ExtractionResult>(JsonCleaner.Clean(json), ExtractionJsonOptions);
			var tables = parsed?.Tables;
			if (tables == null || tables.Count == 0)
			{
				return "NO TABLE FOUND";
			}

			var builder = new StringBuilder();
			for (var i = 0; i < tables.Count; i++)
			{
				var table = tables[i];
				var rows = table?.Rows;
				if (rows != null && rows.Count > 0)
				{
					var columnCount = rows[0].Count;
					builder.Append("TABLE_").Append(i + 1).Append("_").Append(columnCount).Append("\n");

					foreach (var row in rows)
					{
						var rowText = string.Join(TableColDelimiter, (row ?? new List<string>()).Select(c => c ?? ""));
						if (string.IsNullOrWhiteSpace(rowText.Replace(TableColDelimiter, "")))
						{
							//A row containing nothing but its own delimiters (e.g. "||") is effectively
							//blank and would throw off downstream column counting - skip it.
							continue;
						}

						builder.Append(rowText).Append(TableRowDelimiter);
						if (!TableRowDelimiter.Contains("\n"))
						{
							builder.Append("\n");
						}
					}
				}

				builder.Append("\n\n");
			}

			return builder.ToString();
		}

		private static async Task<(string text, int promptTokens, int completionTokens)> GetExtractionTextAsync(
			string textEngine, string source, string language, ILlmProvider provider,
			UserSettings jobSettings, FileClient pdfTextReader, Action<string> log,
			Func<string, string> awsTextFetcher, bool allowExistingText = true)
		{
			if (textEngine == "LLM")
			{
				return await GetLlmVisionText(provider, DocumentImageLoader.LoadPages(source));
			}

			var ocr = jobSettings.ConfigFile.Job.Ocr;

			//Born-digital PDF (text layer, no raster images): skip rasterization + image preprocessing + OCR entirely.
			if (FileTypes.IsPDF(source) && !pdfTextReader.IsImagePDF(source))
			{
				try
				{
					var textJson = pdfTextReader.GetPdfLineGeometryJson(source);
					if (HasGeometryBlocks(textJson))
					{
						return (textJson, 0, 0);
					}
				}
				catch (System.Exception ex)
				{
					//Layer exists but is unusable (glyphless, stripped, unparsable) => fall through to OCR rather than failing the batch
					log("PDF text layer read failed, falling back: " + ex.Message);
				}
			}

			//Cloud OCR text comes from the caller-supplied fetcher; Tesseract is the fallback.
			if (CloudOcrTarget.IsCloudValue(textEngine))
			{
				if (awsTextFetcher != null)
				{
					var fetched = awsTextFetcher(source);
					if (!string.IsNullOrWhiteSpace(fetched))
					{
						return (fetched, 0, 0);
					}
					log("Cloud OCR text engine returned nothing; falling back to Tesseract.");
				}
				else
				{
					log("Cloud OCR text engine requested but no fetcher was supplied; falling back to Tesseract.");
				}
				return (GetOcrPdfGeometryJson(source, language, OCREngines.Tesseract, pdfTextReader), 0, 0);
			}

			//Sidecar text file already exists for this input - trust the text file and never call the OCR engine
			if (ocr.UseText && allowExistingText)
			{
				var textFilePath = FileTypes.SetType(source, ocr.TextFileType);
				if (System.IO.File.Exists(textFilePath))
				{
					var existingText = System.IO.File.ReadAllText(textFilePath);
					if (!string.IsNullOrWhiteSpace(existingText))
					{
						return (existingText, 0, 0);
					}
				}
			}

			if (textEngine == "FineReader")
			{
				log("FineReader text engine requires FileEditorClient.StartLlmFineReaderOcr to have run first; falling back to Tesseract.");
				return (GetOcrPdfGeometryJson(source, language, OCREngines.Tesseract, pdfTextReader), 0, 0);
			}

			var ocrEngine = textEngine == "SimpleOCR" ? OCREngines.SimpleOCR : OCREngines.Tesseract;
			return (GetOcrPdfGeometryJson(source, language, ocrEngine, pdfTextReader), 0, 0);
		}

		/// <summary>
		/// True when the JSON has a non-empty "Blocks" array; false for anything else, including
		/// JSON that fails to parse.
		/// </summary>
		private static bool HasGeometryBlocks(string json)
		{
			try
			{
				using (var document = System.Text.Json.JsonDocument.Parse(json))
				{
					return document.RootElement.TryGetProperty("Blocks", out var blocks) && blocks.GetArrayLength() > 0;
				}
			}
			catch
			{
				return false;
			}
		}

		private static string GetOcrPdfGeometryJson(string source, string language, OCREngines engine, FileClient pdfTextReader)
		{
			//Native line geometry first: the image OCRs directly to the geometry document, so no
			//throwaway searchable PDF gets written just to be read back. Engines without a native
			//result fall back to OCR to PDF, then reading that PDF's line geometry.
			using (var editor = new Simple.OCREdit.OCREditor(engine))
			{
				var direct = editor.OCRLineGeometry(source, language);
				if (direct != null && direct.Blocks.Count > 0)
				{
					return System.Text.Json.JsonSerializer.Serialize(direct);
				}
			}

			var pdfFilePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid() + ".pdf");

			try
			{
				using (var editor = new Simple.OCREdit.OCREditor(engine))
				{
					editor.PDFA = true;
					editor.OCRImage(source, pdfFilePath, language);
				}

				return System.IO.File.Exists(pdfFilePath)
					? pdfTextReader.GetPdfLineGeometryJson(pdfFilePath)
					: "{\"Blocks\":[]}";
			}
			finally
			{
				Files.Delete(pdfFilePath, true, false, 2000);
			}
		}

		private static async Task<(string text, int promptTokens, int completionTokens)> GetLlmVisionText(
			ILlmProvider provider, IList<PageImage> pages)
		{
			var prompt = "Transcribe the full text of this document exactly as written, preserving reading order and line breaks." +
				System.Environment.NewLine + System.Environment.NewLine +
				"Return ONLY a JSON object of the form {\"text\": \"<the transcribed document text>\"}.";

			var request = new LlmRequest
			{
				Prompt = prompt,
				Images = pages,
				Mode = DocumentAnalysisMode.VisionOnly
			};

			var response = await provider.AnalyzeAsync(request, CancellationToken.None);
			using (var doc = System.Text.Json.JsonDocument.Parse(JsonCleaner.Clean(response.JsonContent)))
			{
				return (doc.RootElement.GetProperty("text").GetString(), response.PromptTokens, response.CompletionTokens);
			}
		}
	}
}
