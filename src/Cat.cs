// What a tensor is for: the parts a plan places and sums.
enum Cat { Core, Experts, Embed, Output, BigTable, Other }
