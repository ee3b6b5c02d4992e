namespace Labeling.Variables;

public class VariableImportResultDto
{
}
