namespace Labeling.HelpDocuments;

public class HelpDocumentIndexDto
{
}

public class HelpDocumentContentDto
{
}

public class SaveHelpDocumentContentDto
{
}
